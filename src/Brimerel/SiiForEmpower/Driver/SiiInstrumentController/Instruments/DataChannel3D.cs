using Brimerel.SiiForEmpower.Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using INSTRUMENTIFCLib;
using log4net;
using log4net.Core;
using Brimerel.Chromeleon.Sii.Extensions;
using Brimerel.Chromeleon.Sii.Interfaces;
using static Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments.SiiDetectorModule;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments
{
	/// <summary>
	/// This is the 3D data channel it inherits from the 2D because it contains some of the
	/// members like grace period etc. .
	/// </summary>
	/// <seealso cref="Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments.DataChannel2D" />
	internal class DataChannel3D : DataChannel2D //inherit all grace period stuff from dataChannel2D
	{

		/// <summary>
		/// Initializes a new instance of the <see cref="DataChannel3D"/> class.
		/// </summary>
		/// <param name="instrChannel"></param>
		internal DataChannel3D(_InstrChannel instrChannel)
		{
			// The base class's protected parameterless constructor runs first; these fields are
			// set again here for the 3-D channel.
			InstrChannel = instrChannel;
			IsWaitingForFirstSignalEvent = true;
			TimeStampOfInjectionFinished = null; //timestamp not yet set
		}

		/// <summary>
		/// Gets the 3 d uniform header.
		/// </summary>
		/// <param name="instrChannel">The instr channel.</param>
		/// <param name="instrChannelEnableRange">The instr channel enable range.</param>
		/// <param name="wavelengths">The wavelengths.</param>
		/// <param name="logger">The logger.</param>
		/// <returns></returns>
		private static IEnumerable<byte> Get3DUniformHeader(_InstrChannel instrChannel, _InstrChannelEnableRange instrChannelEnableRange, float[] wavelengths, ILog logger)
		{
			byte[] buffer = null;
			UInt16 length = 0;
			var dataStart = instrChannelEnableRange.dataStart;
			var dataEnd = instrChannelEnableRange.dataEnd;
			var unitsX = instrChannel.unitsX;

			var unitsY = instrChannel.unitsY == null ? string.Empty : instrChannel.unitsY;
			// The Y step is taken from the first two wavelengths only, so the list is treated as
			// evenly spaced; a single wavelength gets a step of 1.
			var yIncr = wavelengths.Count() >= 2 ? wavelengths[1] - wavelengths[0] : 1;
			// An empty wavelength array throws here, outside the try block.
			var yFirst = wavelengths[0];
			var yLast = wavelengths[wavelengths.Count() - 1];
			var unitsZ = instrChannel.unitsZ;
			// Convert.ToUInt16 throws for more than 65535 wavelengths.
			var yNumPnts = Convert.ToUInt16(wavelengths.Count());

			try
			{
				// Besides the 2-D fields this adds Y-type bytes, step, first, last, the Z unit
				// string, the wavelength count and 4 bytes per wavelength; the cast to UInt16
				// silently wraps past 65535 bytes.
				length = (UInt16)(Marshal.SizeOf(length)//TotalSize, data type, packed type, dataStart, dataEnd
											+ Marshal.SizeOf((byte)3) //data type
											+ Marshal.SizeOf((byte)0)  //DataPacked = 0 --> sparse
											+ Marshal.SizeOf(dataStart)
											+ Marshal.SizeOf(dataEnd)
											+ (unitsX.Length + 1) * 2 + (unitsY.Length + 1) * 2

											+ Marshal.SizeOf((byte)1)
											+ Marshal.SizeOf((byte)0)   //YType =  uniform --> 0
											+ Marshal.SizeOf(yIncr)
											+ Marshal.SizeOf(yFirst)
											+ Marshal.SizeOf(yLast)
											+ (unitsZ.Length + 1) * 2 //Units as string
											+ Marshal.SizeOf(yNumPnts)
											+ wavelengths.Count() * 4

											);
				buffer = new byte[length];
				Int32 position = 0;


				// Add header infomation
				AddValueToByteArray(length, ref buffer, ref position); // total length of header
				AddValueToByteArray((byte)3, ref buffer, ref position); //data type
				AddValueToByteArray((byte)0, ref buffer, ref position); //data sparse
				AddValueToByteArray(dataStart, ref buffer, ref position);
				AddValueToByteArray(dataEnd, ref buffer, ref position);
				AddValueToByteArray(unitsX, ref buffer, ref position);
				AddValueToByteArray(unitsY, ref buffer, ref position);

				// This byte and the next must match the two bytes counted in the length above, in
				// the same order.
				AddValueToByteArray((byte)1, ref buffer, ref position); // Y-Type = 1 --> "list"
				AddValueToByteArray((byte)0, ref buffer, ref position); // uniform
				AddValueToByteArray(yIncr, ref buffer, ref position);
				AddValueToByteArray(yFirst, ref buffer, ref position);
				AddValueToByteArray(yLast, ref buffer, ref position);
				AddValueToByteArray(unitsZ, ref buffer, ref position);
				AddValueToByteArray(yNumPnts, ref buffer, ref position);
				foreach (var wavelength in wavelengths)
				{
					// Each wavelength is written as a 4-byte float, which matches the 4 bytes per
					// entry in the length.
					AddValueToByteArray(wavelength, ref buffer, ref position);
				}
			}
			catch (Exception e)
			{
				DebuggingMessagingUtils.LogAndTrace(e, logger, Level.Error);
			}

			return buffer;
		}

		internal static List<byte> MapSignalDataToByteArray3DUniform(Dictionary<string, DataChannel3D> dataChannels3D, string channelsKey, ISiiSignal3DDataPackage signal, ILog logger)
		{
			var processedSignal = new List<byte>();
			/* Only points that are in the Chromeleon allowed time-frame */
			if (!(signal.RetentionTime < dataChannels3D[channelsKey].InstrChannelEnableRange.dataStart || signal.RetentionTime > dataChannels3D[channelsKey].InstrChannelEnableRange.dataEnd))
			{
				if (dataChannels3D[channelsKey].IsWaitingForFirstSignalEvent)
				{
					// The wavelength axis of the header comes from the X values of the first
					// in-range spectrum and is not checked again for later spectra.
					var wavelengths = signal.DataPoints.Select(c => (float)c.X)
													.ToArray();
					var header = Get3DUniformHeader(dataChannels3D[channelsKey].InstrChannel, dataChannels3D[channelsKey].InstrChannelEnableRange, wavelengths, logger);
					processedSignal.AddRange(header);
					dataChannels3D[channelsKey].IsWaitingForFirstSignalEvent = false;

					DebuggingMessagingUtils.LogAndTrace(string.Format("First Data Point: 3D-Channel = {0} ; Add Header; Time = {1} - Num of y/z pairs = {2}", channelsKey, signal.RetentionTime, signal.DataPoints.Count()), logger, Level.Info);
				}
				if (logger.IsDebugEnabled)
				{
					DebuggingMessagingUtils.LogAndTrace(string.Format("3D-Channel = {0} : time = {1} #Datapoints = {2}", channelsKey, signal.RetentionTime, signal.DataPoints.Count()), logger, Level.Debug);
				}
				// A record is the retention time followed by one 4-byte float per data point, so
				// its size is 4 * (1 + point count).
				processedSignal.AddRange(BitConverter.GetBytes(ConvertToFloat(signal.RetentionTime)));
				foreach (var point in signal.DataPoints)
				{
					processedSignal.AddRange(BitConverter.GetBytes(ConvertToFloat(point.Y)));
				}
			}

			return processedSignal;
		}
	}
}
