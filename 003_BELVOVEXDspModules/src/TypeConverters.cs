/*
 * Supplies fixed drop-down value lists for property editing: installed ASIO driver names, the
 * distinct sample rates found by the exclusive WASAPI output module, and the friendly names of
 * active audio endpoints for render or capture. Each converter marks its list as exclusive, so
 * only listed values are offered, and each list is built again on every query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using BELVOVEX.Dsp.Modules.Core;
using NAudio.Wave;
using NAudio.Wave.Asio;
using NAudio.CoreAudioApi;

namespace BELVOVEX.Dsp.Modules
{
	class AsioDeviceTypeConverter : StringConverter
	{
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}
		public override bool GetStandardValuesExclusive(System.ComponentModel.ITypeDescriptorContext context)
		{
			return true;
		}
		public override StandardValuesCollection GetStandardValues(System.ComponentModel.ITypeDescriptorContext context)
		{
			var list = new List<string>();
			// Names come straight from the installed driver list, in the order it returns them.
			foreach (string driverName in AsioDriver.GetAsioDriverNames())
			{
				list.Add(driverName);
			}
			return new StandardValuesCollection(list);
		}
	}
	class WasapiOutSamplerateTypeConverter : Int32Converter
	{
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}
		public override bool GetStandardValuesExclusive(System.ComponentModel.ITypeDescriptorContext context)
		{
			return true;
		}
		public override StandardValuesCollection GetStandardValues(System.ComponentModel.ITypeDescriptorContext context)
		{
			// The edited object must be a WasapiOutExclusive. Rates come from the formats its Init
			// probed, with duplicates removed, so 48000 Hz formats with 1 and 2 channels give a
			// single 48000 entry.
			WasapiOutExclusive module = (context.Instance as WasapiOutExclusive);
			var list = new List<int>(16);
			foreach(var sample_rate in module.SupportedFormats)
			{
				if (!list.Contains(sample_rate.SampleRate))
					list.Add(sample_rate.SampleRate);
			}
			return new StandardValuesCollection(list);
		}
	}

	/// <summary>
	/// Offers the friendly names of the active endpoints of one direction as the only allowed
	/// values.
	/// </summary>
	class MMDeviceTypeConverter : StringConverter
	{
		/// <summary>
		/// Set by the subclass constructor: Render for output endpoints, Capture for input
		/// endpoints.
		/// </summary>
		private readonly DataFlow flow;
		protected MMDeviceTypeConverter(DataFlow flow)
		{
			this.flow = flow;
		}
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}
		public override bool GetStandardValuesExclusive(System.ComponentModel.ITypeDescriptorContext context)
		{
			return true;
		}
		public override StandardValuesCollection GetStandardValues(System.ComponentModel.ITypeDescriptorContext context)
		{
			var list = new List<string>();
			// Only active endpoints are listed, so unplugged or disabled devices do not appear.
			foreach (MMDevice device in new MMDeviceEnumerator().EnumerateAudioEndPoints(flow, DeviceState.Active))
			{
				list.Add(device.FriendlyName);
			}
			return new StandardValuesCollection(list);
		}
	}
	class RenderMMDeviceTypeConverter : MMDeviceTypeConverter
	{
		public RenderMMDeviceTypeConverter() : base(DataFlow.Render) { }
	}
	class CaptureMMDeviceTypeConverter : MMDeviceTypeConverter
	{
		public CaptureMMDeviceTypeConverter() : base(DataFlow.Capture) { }
	}
}
