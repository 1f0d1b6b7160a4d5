using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using INSTRUMENTIFCLib;
using log4net;
using log4net.Core;
using Brimerel.Chromeleon.Sii.Extensions;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Common.Utils;
using static Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments.SiiDetectorModule;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments
{
	/// <summary>
	///     This is the data buffer that belongs to a 2-D Channel
	/// </summary>
	public class DataChannel2D
	{
		/// <summary>
		/// Guards ProcessedSignal and the finished flag so producers adding data and consumers
		/// taking or removing it see a consistent buffer.
		/// </summary>
		private readonly object _lockProcessedSignal = new object();

		/// <summary>
		/// Stores the minimum grace period seconds to wait before ending
		/// the acquisition if no further data signals for the data channel are coming and all data have been sent.
		/// </summary>
		private readonly float _minimumGracePeriodSeconds = 5f;

		/// <summary>The buffer that contains the processed signal data points.</summary>
		private List<byte> ProcessedSignal = new List<byte>();

		/// <summary>
		///     Is required for the serializer/deserializer
		/// </summary>
		protected DataChannel2D() { }

		/// <summary>
		///     Initializes a new instance of the <see cref="T:DataChannel2D"/> class.
		/// </summary>
		/// <param name="instrChannel">The instrument instrChannel.</param>
		internal DataChannel2D(_InstrChannel instrChannel)
		{
			InstrChannel = instrChannel;
			// A fresh channel has sent nothing yet, so the next in-range signal must be preceded
			// by the header.
			IsWaitingForFirstSignalEvent = true;
			TimeStampOfInjectionFinished = null; //timestamp not yet set
		}

		/// <summary>
		/// Gets or sets the time stamp of injection finished.
		///
		/// It is set the first time the 2-D channel is found empty
		/// before the data acquisition is finished
		/// </summary>
		protected DateTime? TimeStampOfInjectionFinished { get; set; }

		/// <summary>
		/// Gets the grace period.
		/// </summary>
		internal TimeSpan GracePeriod
		{
			get
			{
				// Two sampling intervals plus a fixed five seconds; e.g. an interval of 0.5 s
				// gives 2 * 0.5 + 5 = 6 s.
				var gracePeriodSeconds = 2 * InstrChannel.samplingIntervalX + _minimumGracePeriodSeconds;
				// TimeSpan ticks are 100 ns, so 6 s becomes 60,000,000 ticks.
				return new TimeSpan(Convert.ToInt64(gracePeriodSeconds * TimeSpan.TicksPerSecond));
			}
		}

		/// <summary>
		/// Determines whether this instance is acquisition over the specified logger.
		/// </summary>
		/// <param name="logger">The logger.</param>
		/// <returns>
		///   <c>true</c> if no further elements are left to take.
		/// </returns>
		internal bool IsAcquisitionOver(ILog logger)
		{
			// Count takes the same lock again; this is allowed because Monitor locks are
			// re-entrant on the same thread.
			lock (_lockProcessedSignal)
			{
				// Check if there are still elements in the buffer.
				var moreElements = Count;
				// Acquisition is never over while bytes remain, even after the finished event, so
				// buffered data is always delivered first.
				if (moreElements > 0)
				{
					DebuggingMessagingUtils.LogAndTrace(InstrChannel.displayName + " Elements still in buffer", logger, Level.Debug);
					return false;
				}

				/* From the 2d channel data finished event */
				if (DataAcquisitionIsFinished)
				{
					DebuggingMessagingUtils.LogAndTrace(InstrChannel.displayName + " No data in buffer and channels finished event received.", logger, Level.Debug);
					/* Processing for this channel stops */
					return true;
				}

				/* There is still a grace period left but no data */
				if (!TimeStampOfInjectionFinished.HasValue)
				{
					// The grace clock starts at the first call that finds the buffer empty and is
					// not reset if data arrives later.
					TimeStampOfInjectionFinished = DateTime.Now;
				}

				//Check if the grace period is over
				if (DateTime.Now > TimeStampOfInjectionFinished + GracePeriod)
				{
					DebuggingMessagingUtils.LogAndTrace(InstrChannel.displayName + " No data in buffer and grace period expired.", logger, Level.Debug);
					// With no finished event, an empty buffer ends acquisition only after the
					// grace period has passed since that first empty check.
					return true;
				}

				return false;
			}
		}

		/// <summary>Gets the count of the data points in the buffer.</summary>
		public int Count
		{
			get
			{
				int result;
				lock (_lockProcessedSignal)
				{
					result = ProcessedSignal.Count;
				}
				return result;
			}
		}

		/// <summary>Adds data points to the buffer.</summary>
		///<param name="processedData"></param>
		///<param name="isFinished"></param>
		internal void AddElements(IEnumerable<byte> processedData, bool isFinished)
		{
			lock (_lockProcessedSignal)
			{
				// The finished flag is overwritten on every call, so a later call with false
				// clears an earlier true.
				ProcessedSignal.AddRange(processedData);
				DataAcquisitionIsFinished = isFinished;
			}
		}

		/// <summary>Takes data points from the buffer.</summary>
		///<param name="numOfElementsToTake"></param>
		/// <returns> </returns>
		internal IEnumerable<byte> TakeElements(int numOfElementsToTake)
		{
			lock (_lockProcessedSignal)
			{
				// Take only reads; the caller must call RemoveElements afterwards to consume what
				// it took, or the same bytes are returned again.
				var resultSet = ProcessedSignal
					.Take(numOfElementsToTake);
				// Copy is required because the source list is manipulated in Remove() below.
				var result = new List<byte>();
				foreach (var b in resultSet)
					result.Add(b);
				return result;
			}
		}

		/// <summary>Removes data points from the buffer.</summary>
		///<param name="startIndex"></param>
		///<param name="numOfElementsToRemove"></param>
		internal void RemoveElements(int startIndex, int numOfElementsToRemove)
		{
			lock (_lockProcessedSignal)
			{
				// Throws if the range exceeds the buffer, so the count removed should not exceed
				// what TakeElements returned.
				ProcessedSignal.RemoveRange(startIndex, numOfElementsToRemove);
			}
		}

		/// <summary>
		/// <code>true</code> if data acquisition for the 2-D-channel is finished
		/// </summary>
		public bool DataAcquisitionIsFinished { get; set; }

		/// <summary>
		/// The underlying instrument channel.
		/// </summary>
		internal _InstrChannel InstrChannel { get; set; }

		/// <summary>
		/// The underlying instrument channel enable range for the data.
		/// </summary>
		internal _InstrChannelEnableRange InstrChannelEnableRange { get; set; }

		/// <summary>
		/// Is waiting for the first signal event ... this means that it will send the header first
		///  in the ProcessSignal part
		/// </summary>
		protected bool IsWaitingForFirstSignalEvent { get; set; }

		/// <summary>
		/// The get 2 d sparse header.
		/// </summary>
		/// <param name="instrChannel">
		/// The instr channel.
		/// </param>
		/// <param name="instrChannelEnableRange">
		/// The instr channel enable range.
		/// </param>
		/// <param name="logger">
		/// The logger.
		/// </param>
		/// <returns>
		/// The <see cref="IEnumerable{T}"/>.
		/// </returns>
		private static IEnumerable<byte> Get2DSparseHeader(_InstrChannel instrChannel, _InstrChannelEnableRange instrChannelEnableRange, ILog logger)
		{
			byte[] buffer = null;
			// Header layout: length (UInt16), data type 2, sparse flag 0, dataStart, dataEnd, then
			// the X and Y unit strings.
			UInt16 length = 0; // header length
			var dataStart = instrChannelEnableRange.dataStart; //The time at the beginning of the chromatogram. No data below this threshold are provided after an injection.
			var dataEnd = instrChannelEnableRange.dataEnd; //The time at the end of the chromatogram. No data above this threshold are provided after an injection.
			var unitsX = instrChannel.unitsX;

			// A null Y unit is written as an empty string so the length computation and the write
			// both work.
			var unitsY = instrChannel.unitsY == null ? string.Empty : instrChannel.unitsY;

			try
			{
				// Each unit string is counted as (chars + 1) * 2 bytes, assuming two bytes per
				// character plus a terminator; AddValueToByteArray must write exactly this or the
				// buffer overflows.
				length = (UInt16)(Marshal.SizeOf(length)
											+ Marshal.SizeOf((byte)2) //data type
											+ Marshal.SizeOf((byte)0) //data sparse
											+ Marshal.SizeOf(dataStart)
											+ Marshal.SizeOf(dataEnd)
											 + (unitsX.Length + 1) * 2 + (unitsY.Length + 1) * 2);
				buffer = new byte[length];
				Int32 position = 0;
				// Add header infomation
				AddValueToByteArray(length, ref buffer, ref position); // total length of header
				AddValueToByteArray((byte)2, ref buffer, ref position); //data type
				AddValueToByteArray((byte)0, ref buffer, ref position); //data sparse
				AddValueToByteArray(dataStart, ref buffer, ref position);
				AddValueToByteArray(dataEnd, ref buffer, ref position);
				AddValueToByteArray(unitsX, ref buffer, ref position);
				AddValueToByteArray(unitsY, ref buffer, ref position);
			}
			catch (Exception e)
			{
				// On failure the error is only logged and the header returned may be null or
				// partly filled.
				DebuggingMessagingUtils.LogAndTrace(e, logger, Level.Error);
			}

			return buffer;
		}

		/// <summary>
		/// Map signal data to a byte array
		/// </summary>
		/// <param name="dataChannels2D"></param>
		/// <param name="channelsKey"></param>
		/// <param name="signal"></param>
		/// <param name="logger"></param>
		/// <returns>
		/// Mapped signal data byte array
		/// </returns>
		internal static List<byte> MapSignalDataToByteArray(Dictionary<string, DataChannel2D> dataChannels2D, string channelsKey, ISiiSignal2DDataPackage signal, ILog logger)
		{
			var processedSignal = new List<byte>();
			// The header is written once, in front of the first package that has at least one
			// point inside the enable range.
			if (dataChannels2D[channelsKey].IsWaitingForFirstSignalEvent)
			{
				var firstSignalEvent = signal.DataPoints.FirstOrDefault(x =>
					 x.X >= dataChannels2D[channelsKey].InstrChannelEnableRange.dataStart &&
					 x.X <= dataChannels2D[channelsKey].InstrChannelEnableRange.dataEnd);

				// Packages wholly outside the range add no header, so the header waits for the
				// first usable point.
				if (firstSignalEvent is not null)
				{
					var header = Get2DSparseHeader(dataChannels2D[channelsKey].InstrChannel, dataChannels2D[channelsKey].InstrChannelEnableRange, logger);

					processedSignal.AddRange(header);
					if (logger.IsDebugEnabled)
					{
						DebuggingMessagingUtils.LogAndTrace(string.Format("First Data Point: 2D-Channel = {0} : Added Header ; time = {1}", channelsKey, firstSignalEvent.X), logger, Level.Info);
					}

					dataChannels2D[channelsKey].IsWaitingForFirstSignalEvent = false;
				}
			}
			if (logger.IsDebugEnabled)
			{
				// A package with no data points logs an empty time.
				DebuggingMessagingUtils.LogAndTrace(string.Format("2D-Channel = {0} : time = {1} and #DataPonints = {2}", channelsKey, signal.DataPoints.FirstOrDefault()?.X, signal.DataPoints.Count()), logger, Level.Debug);
			}
			foreach (var point in signal.DataPoints)
			{ /* Only points that are in the Chromeleon allowed time-frame */
				// Points outside dataStart..dataEnd are dropped; the range is inclusive at both
				// ends.
				if (point.X < dataChannels2D[channelsKey].InstrChannelEnableRange.dataStart || point.X > dataChannels2D[channelsKey].InstrChannelEnableRange.dataEnd)
					continue;
				// Each kept point becomes 8 bytes: X then Y as 4-byte floats.
				processedSignal.AddRange(BitConverter.GetBytes(ConvertToFloat(point.X)));
				processedSignal.AddRange(BitConverter.GetBytes(ConvertToFloat(point.Y)));
			}
			return processedSignal;
		}
	}
}
