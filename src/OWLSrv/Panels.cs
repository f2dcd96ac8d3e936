/*
 * Defines panel records, the PanelCmd command codes, the panel LED and display snapshot, and the
 * panel status and model codes, all as WCF data contracts. Panel links to its system through
 * RefSystem. The enums are serialized by member name, so their numbers matter only where values
 * are cast to or from int.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;


namespace Vallator.QUANOMEX.OWLSrv
{
  /// <summary>
  /// KnownType names PanelStatus only. A default Panel has PanType Unknown (0) and Status Normal
  /// (0).
  /// </summary>
  [Serializable]
  [KnownType(typeof(PanelStatus))]
  [DataContract]
  public struct Panel
  {
    [DataMember]
    public long Id;
    [DataMember]
    public long RefSystem;
    [DataMember]
    public int PanelNumber;
    [DataMember]
    public PanelType PanType;
    [DataMember]
    public string Description;
    [DataMember]
    public PanelStatus Status;
    [DataMember]
    public bool AddressableDevices;
  }

  [Serializable]
  [DataContract]
  public enum PanelCmd
  {
    [EnumMember]
    None = 0,
    [EnumMember]
    SilenceBuzzer = 1,
    [EnumMember]
    ResetPanel = 2,
    [EnumMember]
    EvacuateEN54Toggle = 3,
    [EnumMember]
    SilenceAlarmsEN54 =  4,
    [EnumMember]
    AllPanelsSetAlert = 5,
    [EnumMember]
    AllPanelsClearAlert = 6,
    [EnumMember]
    SetAlert = 7,
    [EnumMember]
    ClearAlert = 8,    
    [EnumMember]
    CycleFireSignals = 9,    
    [EnumMember]
    CycleFaultSignals = 10,    
    [EnumMember]
    CycleTestSignals = 11,    
    [EnumMember]
    CycleDisbaledSignals = 12,    
    [EnumMember]
    AuxRelayToggle = 13,
    [EnumMember]
    SoundersToggle = 14,
    [EnumMember]
    SelectedDetectorsToggle = 15,
    [EnumMember]
    DelayActiveToggle = 16,
    [EnumMember]
    AllPanelsSilence = 17,
    [EnumMember]
    AllPanelsReset = 18,
    [EnumMember]
    AllPanelsEvacuate = 19,
    [EnumMember]
    KeyUp = 20,
    [EnumMember]
    KeyDown = 21,
    [EnumMember]
    KeyLeft = 22,
    [EnumMember]
    KeyRight = 23,
    [EnumMember]
    KeyBackSpace = 24,
    [EnumMember]
    KeyEnter = 25,
    [EnumMember]
    KeyEscape = 26
  }

  [Serializable]
  [DataContract]
  public struct PanelLedDisplayStatus
  {
    [DataMember]
    public PanelStatus Status;
    [DataMember]
    public bool SoundAlarmsOn;
    [DataMember]
    public bool Disabled;
    [DataMember]
    public bool Test;
    [DataMember]
    public bool Fire;         
    [DataMember]
    public bool PreAlarm;
    [DataMember]
    public bool Fault;
    [DataMember]
    public int LedFireBrigadeAck;
    [DataMember]
    public int LedAlarmSilence;
    [DataMember]
    public int LedAlarmFault;
    [DataMember]
    public int LedDisableAuxiliary;
    [DataMember]
    public int LedDisableSounders;
    [DataMember]
    public int LedDisableSelectedDetectors;
    [DataMember]
    public int LedDelaysActive;
    [DataMember]
    public int LedFireQueue;
    [DataMember]
    public int LedFaultQueue;
    [DataMember]
    public int LedSystemOn;
    [DataMember]
    public int LedTestQueue;
    [DataMember]
    public int LedDisabledQueue;
    [DataMember]
    public int LedSupplyFault;
    [DataMember]
    public int LedSpare;
    [DataMember]
    public int[] LedZoneFire;
    [DataMember]
    public char[][] LCDText;
  }

  [Serializable]
  [DataContract]
  public enum PanelStatus
  {
    [EnumMember]
    Normal = 0,
    [EnumMember]
    Fault = 1,
    [EnumMember]
    PreAlarm = 2,
    [EnumMember]
    Fire = 3,
    [EnumMember]
    NoConnection = 50,
    [EnumMember]
    SoftDisabled = 100
  }

  [Serializable]
  [DataContract]
  public enum PanelType
  {
    [EnumMember]
    Unknown = 0,
    [EnumMember]
    RussianJunoNET = 27,
    [EnumMember]
    JunoNET = 12,
    [EnumMember]
    Junior = 14,
    [EnumMember]
    JuniorOEM = 15,
    [EnumMember]
    Gekko = 49,
    [EnumMember]
    OctoPlus = 50
  }
}
