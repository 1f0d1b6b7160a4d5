/*
 * Buffers detector signal data per channel and hands it out in byte blocks to the Empower
 * acquisition interface. Initialize subscribes to the instrument's 2D and 3D signal events.
 * GetChannelsAndCreateChannelStorageObject builds a one-based channel table from the instrument
 * method and creates one DataChannel2D or DataChannel3D buffer per display name, and
 * SpecifyChannels then attaches the enabled ranges to those buffers. The event handlers convert
 * incoming packages to bytes and append them, and GetData drains them oldest first. Once
 * InjectionIsFinished is set and every channel reports its acquisition over, a GetData call raises
 * the idle status events; Initialize and FinishUp change subscriptions under a private lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using log4net;
using log4net.Core;
using Brimerel.Chromeleon.Sdk.Interfaces.RawData;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Common.DataTypes;
using Brimerel.SiiForEmpower.Common.Utils;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.EmpowerStatus;
using INSTRUMENTIFCLib;
using Brimerel.SiiForEmpower.Driver.Interfaces;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments
{
	public class SiiDetectorModule : ISiiDetectorModule
	{
		/// <summary>
		/// A byte-rate ceiling to pass as the limit argument of CheckDataAcquisitionIsFeasible;
		/// that method takes the limit as a parameter and does not read this constant itself.
		/// </summary>
		public const int MaximumBytesPerSecond = 300000; // per Empower specs

		private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Logger for per-packet messages; callers test IsDebugEnabled before formatting, so the
		/// hot data path builds no strings when it is off.
		/// </summary>
		protected static readonly ILog HighSpeedLogger = LogManager.GetLogger("Brimerel.SiiForEmpower.HighSpeed");
		private readonly EmpowerStatusPublisher _empowerStatusPublisher;
		/// <summary>
		/// Lock object held by Initialize and FinishUp while they change event subscriptions and
		/// the instrument reference.
		/// </summary>
		private object m_Sync = new object();

		private ISiiInstrument SiiInstrument { get; set; }
		/// <summary>
		/// Keyed by channel display name, the same key the incoming signal dictionaries use;
		/// FinishUp sets it to null until GetChannelsAndCreateChannelStorageObject recreates it.
		/// </summary>
		private Dictionary<string, DataChannel2D> DataChannels2D { get; set; }
		private Dictionary<string, DataChannel3D> DataChannels3D { get; set; }
		/// <summary>
		/// SpecifyChannels clears this flag, and the idle check in GetData resets it after raising
		/// the idle events, so those events go out once per injection.
		/// </summary>
		public bool InjectionIsFinished { get; set; }

		public SiiDetectorModule(EmpowerStatusPublisher empowerStatusPublisher)
		{
			DataChannels2D = new Dictionary<string, DataChannel2D>();
			DataChannels3D = new Dictionary<string, DataChannel3D>();
			_empowerStatusPublisher = empowerStatusPublisher;
		}

		/// <summary>
		/// Null checks are needed because FinishUp sets both dictionaries to null.
		/// </summary>
		public void ClearData()
		{
			if (DataChannels2D != null) 
			{
				DataChannels2D.Clear();
			}
			if (DataChannels3D != null)
			{
				DataChannels3D.Clear();
			}

			DebuggingMessagingUtils.LogAndTrace(
				"Data cleared",
				Logger, Level.Info);
		}

		/// <summary>
		/// Explicit interface member that forwards to the static overload, so the check can also
		/// run without an instance.
		/// </summary>
		bool ISiiDetectorModule.CheckDataAcquisitionIsFeasible(IList<ChannelMetaData> channels2D, IList<SpectraFieldMetaData> channels3D, int maximumFeasibleBytesPerSecondToRetrieve)
		{
			return CheckDataAcquisitionIsFeasible(channels2D, channels3D, maximumFeasibleBytesPerSecondToRetrieve);
		}

		/// <summary>
		/// Estimates bytes per second and returns true when the total is within the limit. Example:
		/// a 2D channel sampled every 0.1 gives 10 points times 8 bytes, so 80. A spectra field
		/// sampled every 0.5 with Z from 200 to 400 in steps of 2 gives 2 planes per second of 4 +
		/// 100*4 = 404 bytes each, so 808. Empty lists give 0.
		/// </summary>
		public static bool CheckDataAcquisitionIsFeasible(IList<ChannelMetaData> channels2D, IList<SpectraFieldMetaData> channels3D, int maximumFeasibleBytesPerSecondToRetrieve)
		{
			// sum bytes per second over all data channels, therefore init with zero
			int bytesPerSecondAll2D = 0;
			foreach (var channel in channels2D)
			{
				bytesPerSecondAll2D +=
					(int) Math.Ceiling((1/channel.SamplingIntervalX*(    // Ceiling will: 4.023 --> 5 !!!
					                                                	// per channel: get number of datapoints per second
					                                                 sizeof(float) + sizeof(float))));
																	// and multiply it with the information stored per data point: x-coordinate + y-coordinate (= 2 floats) 
			}

			// we expect always to have only one 3D channel
			var bytesPerSecondAll3D = 0;
			foreach (var channel in channels3D)
			{
				// The cast reaches the X sampling interval declared on ChannelMetaData, which
				// SpectraFieldMetaData derives from.
				var dataPointsAnXYPlane = 1/((ChannelMetaData) channel).SamplingIntervalX;

				var datapoints =
					dataPointsAnXYPlane*(sizeof (float) + ((Math.Abs(channel.EndZ - channel.StartZ)/channel.SamplingIntervalZ)*(sizeof (float))));

				bytesPerSecondAll3D += (int) Math.Ceiling(datapoints);
			}

			var bytesPerSecondAllChannels = bytesPerSecondAll2D + bytesPerSecondAll3D;

			// not feasible or not recommended, warn user
			return bytesPerSecondAllChannels <= maximumFeasibleBytesPerSecondToRetrieve;
		}

		/// <summary>
		/// Re-subscribes only when a different instrument instance is passed. Passing the same
		/// instance again only logs, so the handlers are never attached twice and data is not
		/// buffered twice.
		/// </summary>
		public void Initialize(ISiiInstrument siiInstrument)
		{
			try
			{
				Monitor.Enter(m_Sync);
				DebuggingMessagingUtils.LogAndTrace(
					"Initialize detectorModule.",
					Logger, Level.Debug);

				if (!ReferenceEquals(SiiInstrument, siiInstrument))
				{
					// Detaches from the previous instrument first, so it stops feeding these
					// buffers.
					if (SiiInstrument != null)
					{
						SiiInstrument.InjectionControl.Signal2DReceived -=
							InjectionControl_Signal2DReceived;
						SiiInstrument.InjectionControl.Signal3DReceived -=
							InjectionControl_Signal3DReceived;
					}

					SiiInstrument = siiInstrument;
					SiiInstrument.InjectionControl.Signal2DReceived +=
						InjectionControl_Signal2DReceived;
					SiiInstrument.InjectionControl.Signal3DReceived +=
						InjectionControl_Signal3DReceived;

					DebuggingMessagingUtils.LogAndTrace(
						"Finished Initialize detectorModule.",
						Logger, Level.Info);
				}
				else
				{
					DebuggingMessagingUtils.LogAndTrace(
						"DetectorModule was already initialized.",
						Logger, Level.Info);
				}
			}
			finally 
			{
				Monitor.Exit(m_Sync);
			}
			
		}

		/// <summary>
		/// Detaches the handlers and drops the buffers and instrument. It does nothing when no
		/// instrument is set. GetData needs GetChannelsAndCreateChannelStorageObject to recreate
		/// the buffers before it is used again.
		/// </summary>
		public void FinishUp()
		{
			try
			{
				Monitor.Enter(m_Sync);
				DebuggingMessagingUtils.LogAndTrace(
					"Unsubscribe events and clear data structure",
					Logger, Level.Info);

				if (SiiInstrument != null)
				{
					SiiInstrument.InjectionControl.Signal2DReceived -=
						InjectionControl_Signal2DReceived;
					SiiInstrument.InjectionControl.Signal3DReceived -=
						InjectionControl_Signal3DReceived;

					DataChannels2D = null;
					DataChannels3D = null;
					SiiInstrument = null;
				}
			}
			finally 
			{
				Monitor.Exit(m_Sync);
			}
		}

		/// <summary>
		/// Returns true when every buffer has a Count of 0, and adds one formatted message per
		/// non-empty buffer with its key and count. A null dictionary counts as empty.
		/// </summary>
		public bool CheckAllDataBuffersEmpty(out IList<string> sErrorMessage)
		{
			bool allChannelsCorrectFreed = true;
			sErrorMessage = new List<string>();

			if (DataChannels2D != null)
			{
				foreach (var entry in DataChannels2D)
				{
					if (entry.Value.Count > 0)
					{
						sErrorMessage.Add(
							string.Format(
								Messages.ErrorMessage_DetectorByteBufferContainsElements,
								entry.Key, entry.Value.Count));
						allChannelsCorrectFreed = false;
					}
				}
			}
			
			if (DataChannels3D != null)
			{
				foreach (var entry in DataChannels3D)
				{
					if (entry.Value.Count > 0)
					{
						sErrorMessage.Add(
							string.Format(
								Messages.ErrorMessage_DetectorByteBufferContainsElements,
								entry.Key, entry.Value.Count));
						allChannelsCorrectFreed = false;
					}
				}
			}

			return allChannelsCorrectFreed;
		}

		/// <summary>
		/// Numbers channels from 1, 2D channels first. With two Channels and one SpectraField, the
		/// 2D channels get numbers 1 and 2 at array indices 0 and 1, and the spectra field gets 3
		/// at index 2. A duplicate display name makes Dictionary.Add throw.
		/// </summary>
		public void GetChannelsAndCreateChannelStorageObject(InstrumentMethod instrumentMethod, out int count, IntPtr channels)
		{
			int iNumberChannels = instrumentMethod.Channels.Count + instrumentMethod.SpectraFields.Count;
			DebuggingMessagingUtils.LogAndTrace(
				string.Format("Number of channels defined in method = {0}", iNumberChannels),
				Logger, Level.Debug);

			_InstrChannel[] channelArray = new _InstrChannel[iNumberChannels];

			uint iCurrentChannel = 1; // channel numbers are not zero-based, they're one-based!!!!

			// Replacing the dictionaries discards any bytes still buffered from a previous method.
			DataChannels2D = new Dictionary<string, DataChannel2D>();
			foreach (var channelSpec in instrumentMethod.Channels)
			{
				var channel = MapToInstrumentChannel(channelSpec, iCurrentChannel, Logger);
				channelArray[iCurrentChannel - 1] = channel;
				DataChannels2D.Add(channel.displayName, new DataChannel2D(channel));
				iCurrentChannel++;
			}

			DataChannels3D = new Dictionary<string, DataChannel3D>();
			foreach (var channelSpec in instrumentMethod.SpectraFields)
			{
				var channel = MapToInstrumentChannel(channelSpec, iCurrentChannel, Logger);
				channelArray[iCurrentChannel - 1] = channel;
				DataChannels3D.Add(channel.displayName, new DataChannel3D(channel));
				iCurrentChannel++;
			}

			// The channel array is copied into native memory, and the pointer to it is written to
			// the location that channels points to.
			IntPtr resultPtr = NativeMemoryUtils.IntPtrFromStructArray(channelArray);
			Marshal.StructureToPtr(resultPtr, channels, false);

			count = channelArray.Count();
		}

		/// <summary>
		/// Attaches each enabled range to its channel buffer, found by channel number. A number in
		/// neither dictionary makes GetChannelKey throw; every exception is logged and rethrown to
		/// the caller.
		/// </summary>
		public void SpecifyChannels(uint count, _InstrChannelEnableRange[] channelSpecs)
		{
			try
			{
				DebuggingMessagingUtils.LogAndTrace(
					"SpecifyChannels",
					Logger, Level.Info);

				// this function is also called, if qa test is started. In this case we don't have a method and we don't know how many channels are to be expected.
				if (count <= 0)
				{
					return;
				}

				// Set before the ranges are applied, so no idle event can be raised until the flag
				// is set again for the new injection.
				InjectionIsFinished = false;
				
				bool is2DChannel = false;
				string channelKey;
				// we don't know which channels Empower enables - therefore here just evaluate the given arguments
				foreach (var enabledChannel in channelSpecs)
				{
					GetChannelKey(enabledChannel.channel, out channelKey, out is2DChannel);

					if (is2DChannel)
					{
						DataChannels2D[channelKey].InstrChannelEnableRange = enabledChannel;
					}
					else
					{
						DataChannels3D[channelKey].InstrChannelEnableRange = enabledChannel;
					}
				}
			}
			catch (Exception ex)
			{
				DebuggingMessagingUtils.LogAndTrace(
					ex,
					Logger, Level.Error);

				throw;
			}
		}

		/// <summary>
		/// On entry, length is the caller's capacity; on return, it is the number of bytes copied.
		/// Example: with 1000 bytes buffered and 600 requested, 600 are copied and 400 stay
		/// buffered; with 200 buffered, 200 are returned. dataBytes must hold at least the
		/// requested length.
		/// </summary>
		public void GetData(uint channelNumber, ref int length, byte[] dataBytes)
		{
			int tmpRequestedLength = length;
			length = 0;
			bool is2DChannel;
			string channelKey;
			GetChannelKey(channelNumber, out channelKey, out is2DChannel);

			length = GetNumDataBytes(channelKey, is2DChannel);
			// truncate length to request byte number (this value is passed by Empower)
			length = length > tmpRequestedLength ? tmpRequestedLength : length;

			// Bytes are copied before they are removed, so a failing copy leaves them buffered;
			// removal from index 0 keeps the stream in order.
			var dataForChannel = GetDataForChannel(channelKey, length, is2DChannel);
			Array.Copy(dataForChannel.ToArray(), dataBytes, length);

			if (length > 0)
			{
				RemoveDataForChannel(channelKey, length, is2DChannel);
			}
			if (HighSpeedLogger.IsDebugEnabled)
			{
				DebuggingMessagingUtils.LogAndTrace(
					string.Format("Channel: #{0} - {1}:  Returned Datablock in bytes = {2}", channelNumber, channelKey, length),
					HighSpeedLogger, Level.Debug);
			}

			// Runs on every call, even one that returns zero bytes, so the idle events can fire on
			// the call that drains the last buffer.
			CheckAcquisitionFinishedAndAllDataDeliveredToEmpowerThenFireIdleEvent();
		}

		/// <summary>
		/// Copies the shared metadata and sets number to the one-based index passed in. A
		/// SpectraFieldMetaData also gets the uniform 3D type and its Z range and units; any other
		/// channel becomes sparse 2D.
		/// </summary>
		private static _InstrChannel MapToInstrumentChannel(ChannelMetaData channelSpec, uint iCurrentChannel, ILog logger)
		{
			var result = new _InstrChannel
			{
				bDiscrete = channelSpec.Discrete,
				description = channelSpec.Description,
				displayName = channelSpec.DisplayName,
				integrationScale = channelSpec.IntegrationScale,
				number = iCurrentChannel,
				samplingIntervalX = channelSpec.SamplingIntervalX,
				bXIsRate = channelSpec.XIsRate,
				unitsX = channelSpec.UnitsX,
				unitsY = channelSpec.UnitsY           
			};

			// if 2D + 3D data are expected, Chromatogram Template must be defined with IsSpectraFields set to true
			// form each SpectraField definition value list containing 2D-ChannelDefinition + 3D-SpectralFields" is delivered.
			var spectraFieldMetaData = channelSpec as SpectraFieldMetaData;
			if (spectraFieldMetaData != null)
			{
				result.dataType = _InstrDataType.InstrData_3D_Uniform;
				result.startZ = spectraFieldMetaData.StartZ;
				result.endZ = spectraFieldMetaData.EndZ;
				result.samplingIntervalZ = spectraFieldMetaData.SamplingIntervalZ;

				result.unitsZ = spectraFieldMetaData.UnitsZ;
			}
			else
			{
				result.dataType = _InstrDataType.InstrData_2D_Sparse;
			}

			DebuggingMessagingUtils.LogAndTrace(
				string.Format("Created Channel: #{0} - {1}", result.number, result.displayName),
				logger, Level.Info);

			return result;
		}

		/// <summary>
		/// Clamps to the float range before casting, so 1e40 becomes float.MaxValue, -1e40 becomes
		/// float.MinValue, and infinities are clamped too. NaN fails both comparisons and stays
		/// NaN.
		/// </summary>
		public static float ConvertToFloat(double datavalue)
		{
			datavalue = datavalue > float.MaxValue ? float.MaxValue : datavalue;
			datavalue = datavalue < float.MinValue ? float.MinValue : datavalue;
			return (float)datavalue;
		}

		/// <summary>
		/// The buffered byte count is the most GetData can return for the channel.
		/// </summary>
		private int GetNumDataBytes(string channelsKey, bool is2DChannel)
		{
			return is2DChannel ? DataChannels2D[channelsKey].Count : DataChannels3D[channelsKey].Count;
		}

		private IEnumerable<byte> GetDataForChannel(string channelsKey, int length, bool is2DChannel)
		{
			return is2DChannel ? DataChannels2D[channelsKey].TakeElements(length) : DataChannels3D[channelsKey].TakeElements(length);
		}
		private void RemoveDataForChannel(string channelsKey, int length, bool is2DChannel)
		{
			if (is2DChannel)
				DataChannels2D[channelsKey].RemoveElements(0, length);
			else
				DataChannels3D[channelsKey].RemoveElements(0, length);
		}

		/// <summary>
		/// Searches the 2D buffers first, then the 3D buffers, by the number assigned in
		/// GetChannelsAndCreateChannelStorageObject. Those numbers are unique, so FirstOrDefault
		/// finds the only match. It throws only when neither dictionary has the number.
		/// </summary>
		private void GetChannelKey(uint channelNumber, out string channelKey, out bool is2DChannel)
		{
			is2DChannel = false;
			channelKey = string.Empty;

			var channel = DataChannels2D.Values.FirstOrDefault(c => c.InstrChannel.number == channelNumber);
			if (channel != null)
			{
				if(!string.IsNullOrEmpty(channel.InstrChannel.displayName))
				{
					is2DChannel = true;
					channelKey = channel.InstrChannel.displayName;
					return;
				}
			}
			else
			{
				channel = DataChannels3D.Values.FirstOrDefault(c => c.InstrChannel.number == channelNumber);
				if (channel != null)
				{
					if (!string.IsNullOrEmpty(channel.InstrChannel.displayName))
					{
						channelKey = channel.InstrChannel.displayName;
						return;
					}
				}
				else
				{
					throw new Exception("Channel number = " + channelNumber + " is neither 2D nor 3D channel");
				}
			}
		}


		/// <summary>
		/// Writes value at position and advances position. A float takes 4 bytes and a ushort 2. A
		/// byte takes the first byte of its short form, which is the value itself on little-endian
		/// systems. A string is written as UTF-16 with 2 bytes per char, so "AB" writes 4 bytes and
		/// advances position by 6. result must be large enough, or the write throws
		/// IndexOutOfRangeException.
		/// </summary>
		internal static void AddValueToByteArray<T>(T value, ref byte[] result, ref int position) where T : IComparable
		{
			byte[] valueBytes;

			if (value is float)
			{
				valueBytes = BitConverter.GetBytes((float)(object) value);
			}
			else if (value is ushort)
			{
				valueBytes = BitConverter.GetBytes((ushort)(object) value);
			}
			else if (value is byte)
			{
				valueBytes = BitConverter.GetBytes((short)(byte)(object) value).Take(1).ToArray();
			}
			else if (value is string)
			{
				valueBytes = new UnicodeEncoding().GetBytes((string)(object) value);
				
			}
			else
			{
				throw new Exception("Type '" + value.GetType() + "' is not supported");
			}

			foreach (var valueByte in valueBytes)
			{
				result[position] = valueByte;
				position++;
			}

			// The two skipped bytes are not written, so they act as a terminator only if result is
			// still zero there, as a new byte array is.
			if (value is string)
			{
				// strings must be term. w/ '\0'
				position += 2;
			}
		}

		// receiving data via callback functions is more performant than by polling
		private void InjectionControl_Signal2DReceived(Dictionary<string, ISiiSignal2DDataPackage> signals)
		{
			// Each entry is converted to bytes and appended together with its finished flag. An
			// exception is logged at Info and not rethrown into the event source, but the entries
			// after the failing one are skipped.
			try
			{
				if (HighSpeedLogger.IsDebugEnabled)
				{
					DebuggingMessagingUtils.LogAndTrace("2D signal data event received.", Logger, Level.Debug);
				}

				foreach (var tempChannel in signals)
				{
					var resultProcess2DSignal = ProcessSignal(tempChannel.Key, tempChannel.Value);
					var tempAcquisitionFinished = SignalStateHandling(tempChannel.Value.State, tempChannel.Key, tempChannel.Value.ErrorMessage);
					DataChannels2D[tempChannel.Key].AddElements(resultProcess2DSignal, tempAcquisitionFinished);
				}
			}
			catch (Exception e)
			{
				DebuggingMessagingUtils.LogAndTrace(e, Logger, Level.Info);
			}
			finally
			{
				if (HighSpeedLogger.IsDebugEnabled)
				{
					DebuggingMessagingUtils.LogAndTrace("2D signal data event processed.", HighSpeedLogger, Level.Debug);
				}
			}
		}

		/// <summary>
		/// Concatenates the bytes of all packages for a channel into one append. The finished flag
		/// comes from the last package only: for states Finished, Active, Active it is false.
		/// </summary>
		private void InjectionControl_Signal3DReceived(Dictionary<string, List<ISiiSignal3DDataPackage>> spectra)
		{
			try
			{
				if (HighSpeedLogger.IsDebugEnabled)
				{
					DebuggingMessagingUtils.LogAndTrace("3D signal data event received.", HighSpeedLogger, Level.Debug);
				}

				var resultProcess3DSignal = new List<byte>();
				bool tempAcquisitionFinished;
				foreach (var tempChannel in spectra)
				{
					tempAcquisitionFinished = false;
					foreach (var zValue in tempChannel.Value)
					{
						resultProcess3DSignal.AddRange(ProcessSignal(tempChannel.Key, zValue));
						tempAcquisitionFinished = SignalStateHandling(zValue.State, tempChannel.Key, zValue.ErrorMessage);
					}
					DataChannels3D[tempChannel.Key].AddElements(resultProcess3DSignal, tempAcquisitionFinished);
					// A new list for each channel keeps one channel's bytes out of the next
					// channel's buffer.
					resultProcess3DSignal = new List<byte>();
				}
			}
			catch (Exception e)
			{
				DebuggingMessagingUtils.LogAndTrace(e, Logger, Level.Info);
			}
			finally
			{
				if (HighSpeedLogger.IsDebugEnabled)
				{
					DebuggingMessagingUtils.LogAndTrace("3D signal data event processed.", HighSpeedLogger, Level.Debug);
				}
			}
		}

		/// <summary>
		/// An empty package yields no bytes, but its caller still appends, so the buffer receives
		/// the state flag.
		/// </summary>
		private IEnumerable<byte> ProcessSignal(string channelsKey, ISiiSignal2DDataPackage signal)
		{
			var mappedDataValues = new List<byte>();

			// convert received data in byte array
			if (signal.DataPoints.Any())
			{
				mappedDataValues = DataChannel2D.MapSignalDataToByteArray(DataChannels2D, channelsKey, signal, HighSpeedLogger);
			}

			return mappedDataValues;
		}

		private IEnumerable<byte> ProcessSignal(string channelsKey, ISiiSignal3DDataPackage signal)    
		{
			var mappedDataValues = new List<byte>();

			// convert received data in byte array
			if (signal.DataPoints.Any())
			{
				mappedDataValues = DataChannel3D.MapSignalDataToByteArray3DUniform(DataChannels3D, channelsKey, signal, HighSpeedLogger);
			}

			return mappedDataValues;
		}

		/// <summary>
		/// Returns true only for AcquisitionFinished. Unknown and DataError are logged as errors
		/// and treated as still active. An undefined state throws, and the signal handler's catch
		/// absorbs it.
		/// </summary>
		private bool SignalStateHandling(SiiSignalState state, string channelsKey, string errorMessage)
		{
			// bool: acquisitionFinished
			var tmpMessage = string.Empty;

			switch (state)
			{
				case SiiSignalState.Unknown:
				case SiiSignalState.DataError:
					tmpMessage = string.Format("Channel {0}: DataError - ErrorMessage = {1}", channelsKey, errorMessage);
					DebuggingMessagingUtils.LogAndTrace(tmpMessage, Logger, Level.Error);
					// treat as "acquisition active"
					break;
				case SiiSignalState.AcquisitionNotStarted:
					tmpMessage = string.Format("Channel {0}: Acquisition not started.", channelsKey);
					DebuggingMessagingUtils.LogAndTrace(tmpMessage, Logger, Level.Debug);
					// treat as "acquisition active"
					break;
				case SiiSignalState.AcquisitionFinished:
					tmpMessage = string.Format("Channel {0}: Acquisition finished", channelsKey);
					DebuggingMessagingUtils.LogAndTrace(tmpMessage, Logger, Level.Info);
					break;
				case SiiSignalState.ValidDataActiveAcquisition:
					return false;
				default:
					throw new Exception("Unexpected SiiSignalState.: " + state);
			}
			return (state == SiiSignalState.AcquisitionFinished);
		}

		/// <summary>
		/// Combines results with &amp;= rather than short-circuiting, so IsAcquisitionOver is
		/// called on every channel. With no channels at all, the result is true and the idle events
		/// fire at once.
		/// </summary>
		private void CheckAcquisitionFinishedAndAllDataDeliveredToEmpowerThenFireIdleEvent()
		{
			if (InjectionIsFinished)
			{
				bool allChannelsAcquisitionFinishedAndDelivered = true;

				foreach (var channel in DataChannels2D)
				{
					allChannelsAcquisitionFinishedAndDelivered &= channel.Value.IsAcquisitionOver(Logger);
				}

				foreach (var channel in DataChannels3D)
				{
					allChannelsAcquisitionFinishedAndDelivered &= channel.Value.IsAcquisitionOver(Logger);
				}

				if (allChannelsAcquisitionFinishedAndDelivered)  
				{
					DebuggingMessagingUtils.LogAndTrace(
						"All channels have finished data acquisition",
						Logger, Level.Info);

					_empowerStatusPublisher.RaiseEmpowerStatusEvent(
						new EmpowerStatusEventArgs(
							_InstrStatus.InstrStatus_IDLE, true));
					_empowerStatusPublisher.RaiseEmpowerStatusEvent(
						new EmpowerStatusEventArgs(
							_InstrStatus.InstrStatus_IDLE, false, false));
					// Clearing the flag stops later GetData calls from raising the idle events
					// again.
					InjectionIsFinished = false;
				}
			}
		}

		/// <summary>
		/// True when every buffer reports DataAcquisitionIsFinished; a null dictionary is skipped,
		/// and empty or null inputs give true.
		/// </summary>
		private bool CheckAllChannelsAcquisitionIsFinished(Dictionary<string, DataChannel2D> channels2D, Dictionary<string, DataChannel3D> channels3D)
		{
			bool allChannelsAcquisitionFinished = true;

			if (channels2D != null)
			{
				allChannelsAcquisitionFinished &= channels2D.All(c => c.Value.DataAcquisitionIsFinished);
			}

			if (channels3D != null)
			{
				allChannelsAcquisitionFinished &= channels3D.All(c => c.Value.DataAcquisitionIsFinished);
			}

			return allChannelsAcquisitionFinished;
		}
	}
}
