/*
 * Defines the device records and the device type, status and command codes that the service
 * exchanges over WCF as data contracts. Device is the flat record, and DeviceExt wraps a copy of
 * one Device together with an analog reading. Every [DataMember] field and every [EnumMember]
 * value is part of the wire contract, so renaming one changes what clients see.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Vallator.QUANOMEX.OWLSrv
{
	/// <summary>
	/// KnownType lists the two enum types that the fields use, so the serializer accepts them.
	/// Because Device is a struct, default(Device) has zero ids and null strings. Its DevType is
	/// NotFitted (0), not Unknown (-1), and its Status is Normal (0).
	/// </summary>
	[Serializable]
	[KnownType(typeof(DeviceType))]
	[KnownType(typeof(DeviceStatus))]
	[DataContract]
	public struct Device
	{
		[DataMember]
		public long Id;
		[DataMember]
		public long RefPanel;
		[DataMember]
		public long RefZone;
		[DataMember]
		public int Loop;
		[DataMember]
		public int Address;
		[DataMember]
		public DeviceType DevType;
		[DataMember]
		public DeviceType DevTypeDetected;
		[DataMember]
		public string Description;
		[DataMember]
		public DeviceStatus Status;
		[DataMember]
		public string CameraURL;
	}

	[Serializable]
	[KnownType(typeof(Device))]
	[DataContract]
	public struct DeviceExt
	{
		/// <summary>
		/// This is a struct field, so it holds its own copy. Changing a Device after assigning it
		/// here does not change the DeviceExt.
		/// </summary>
		[DataMember]
		public Device Device;
		[DataMember]
		public int AnalogValue;
	}

	[Serializable]
	[DataContract]
	public enum DeviceType
	{
		[EnumMember]
		Unknown = -1,
		[EnumMember]
		NotFitted = 0,
		[EnumMember]
		Sounder = 1,
		[EnumMember]
		IOUnit = 2,
		[EnumMember]
		IonisationDetector = 3,
		[EnumMember]
		ZoneMonitor = 4,
		[EnumMember]
		OpticalDetector = 5,
		[EnumMember]
		HeatDetector = 6,
		[EnumMember]
		CallPoint = 7,
		[EnumMember]
		NatGasDetector = 8,
		[EnumMember]
		FireModule = 9,
		[EnumMember]
		GasModule = 10,
		[EnumMember]
		MonitorModule = 11,
		[EnumMember]
		ControlModule = 12,
		[EnumMember]
		Soundermodule = 13,
		[EnumMember]
		ModuleA = 14,     //Fire Module mode A	
		[EnumMember]
		OutputModule = 15,
		[EnumMember]
		IRBeam = 16,
		[EnumMember]
		CODetector = 17,
		[EnumMember]
		SensorA = 18,
		[EnumMember]
		SensorB = 19,
		[EnumMember]
		HighSensOpt = 20,
		[EnumMember]
		MultiSensor = 21,
		[EnumMember]
		DualSensor = 22,
		[EnumMember]
		ViewSensor = 23,
		[EnumMember]
		HighTempHeat = 24,
		[EnumMember]
		HMO = 25,
		[EnumMember]
		Elotecniq = 26,
		[EnumMember]
		Aspirating = 27,
		[EnumMember]
		Aspect = 28,
		[EnumMember]
		LinearHeat = 29,
		[EnumMember]
		FlameDetector = 30,
		[EnumMember]
		XP95CallPoint = 31,
		[EnumMember]
		SprinklerSwitch = 32,
		[EnumMember]
		Unrecognised = 33
	}

	[Serializable]
	[DataContract]
	public enum DeviceStatus
	{
		[EnumMember]
		Unknown = -1,
		[EnumMember]
		Normal = 0,
		[EnumMember]
		Fault = 1,
		[EnumMember]
		PreAlarm = 2,
		[EnumMember]
		Fire = 3,
		[EnumMember]
		Changed = 4,
		[EnumMember]
		Removed = 5,
		[EnumMember]
		Initialising = 6,
		[EnumMember]
		Isolated = 20,
		[EnumMember]
		SoftDisabled = 100
	}

	[Serializable]
	[DataContract]
	public enum DeviceCmd
	{
		[EnumMember]
		None = 0,
		[EnumMember]
		Activate = 1,
		[EnumMember]
		Deactivate = 2,
		[EnumMember]
		Enable = 3,
		[EnumMember]
		Disable = 4
	}

}
