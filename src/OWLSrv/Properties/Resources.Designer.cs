namespace Vallator.QUANOMEX.OWLSrv.Properties
{
    using System;

    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Vallator.QUANOMEX.OWLSrv.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Licence activated.
        /// </summary>
        internal static string SrvCore_Activation_Activated
        {
            get
            {
                return ResourceManager.GetString("SrvCore_Activation_Activated", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Licence locked.
        /// </summary>
        internal static string SrvCore_Activation_Locked
        {
            get
            {
                return ResourceManager.GetString("SrvCore_Activation_Locked", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The licence has expired.
        /// </summary>
        internal static string SrvCore_Activation_LockedExpired
        {
            get
            {
                return ResourceManager.GetString("SrvCore_Activation_LockedExpired", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The licence is not valid for this application type.
        /// </summary>
        internal static string SrvCore_Activation_LockedInvalidAppType
        {
            get
            {
                return ResourceManager.GetString("SrvCore_Activation_LockedInvalidAppType", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The licence is not valid for this application version.
        /// </summary>
        internal static string SrvCore_Activation_LockedInvalidAppVer
        {
            get
            {
                return ResourceManager.GetString("SrvCore_Activation_LockedInvalidAppVer", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The licence is not valid for this machine identifier.
        /// </summary>
        internal static string SrvCore_Activation_LockedInvalidUID
        {
            get
            {
                return ResourceManager.GetString("SrvCore_Activation_LockedInvalidUID", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to No valid licence was found.
        /// </summary>
        internal static string SrvCore_Activation_LockedNoLicense
        {
            get
            {
                return ResourceManager.GetString("SrvCore_Activation_LockedNoLicense", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The licence was rejected (partners rejected).
        /// </summary>
        internal static string SrvCore_Activation_LockedPartnersRejected
        {
            get
            {
                return ResourceManager.GetString("SrvCore_Activation_LockedPartnersRejected", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The licence file has been tampered with.
        /// </summary>
        internal static string SrvCore_Activation_LockedTampered
        {
            get
            {
                return ResourceManager.GetString("SrvCore_Activation_LockedTampered", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The licence is locked for an unknown reason.
        /// </summary>
        internal static string SrvCore_Activation_LockedUnknwon
        {
            get
            {
                return ResourceManager.GetString("SrvCore_Activation_LockedUnknwon", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Backup completed.
        /// </summary>
        internal static string SrvCore_BackupCompleted
        {
            get
            {
                return ResourceManager.GetString("SrvCore_BackupCompleted", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to by user {0}.
        /// </summary>
        internal static string SrvCore_ByUser
        {
            get
            {
                return ResourceManager.GetString("SrvCore_ByUser", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Factory reset.
        /// </summary>
        internal static string SrvCore_FactoryReset
        {
            get
            {
                return ResourceManager.GetString("SrvCore_FactoryReset", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Factory reset completed.
        /// </summary>
        internal static string SrvCore_FactoryResetDetails
        {
            get
            {
                return ResourceManager.GetString("SrvCore_FactoryResetDetails", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The panel has been reset.
        /// </summary>
        internal static string SrvCore_PanelHasReset
        {
            get
            {
                return ResourceManager.GetString("SrvCore_PanelHasReset", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel reset.
        /// </summary>
        internal static string SrvCore_PanelReset
        {
            get
            {
                return ResourceManager.GetString("SrvCore_PanelReset", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Restore completed.
        /// </summary>
        internal static string SrvCore_RestoreCompleted
        {
            get
            {
                return ResourceManager.GetString("SrvCore_RestoreCompleted", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to No Clickatell API key is configured.
        /// </summary>
        internal static string SrvCore_SMSNoApiKey
        {
            get
            {
                return ResourceManager.GetString("SrvCore_SMSNoApiKey", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SMS sending failed.
        /// </summary>
        internal static string SrvCore_SMSSendFailed
        {
            get
            {
                return ResourceManager.GetString("SrvCore_SMSSendFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to No SMTP server address is configured.
        /// </summary>
        internal static string SrvCore_SMTPNoAddress
        {
            get
            {
                return ResourceManager.GetString("SrvCore_SMTPNoAddress", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to E-mail sending failed.
        /// </summary>
        internal static string SrvCore_SMTPSendFailed
        {
            get
            {
                return ResourceManager.GetString("SrvCore_SMTPSendFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Service started.
        /// </summary>
        internal static string SrvCore_ServiceStarted
        {
            get
            {
                return ResourceManager.GetString("SrvCore_ServiceStarted", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Service stopped.
        /// </summary>
        internal static string SrvCore_ServiceStopped
        {
            get
            {
                return ResourceManager.GetString("SrvCore_ServiceStopped", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to User login.
        /// </summary>
        internal static string SrvCore_UserLoginDesc
        {
            get
            {
                return ResourceManager.GetString("SrvCore_UserLoginDesc", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to User {0} logged in from client {1}.
        /// </summary>
        internal static string SrvCore_UserLoginDetails
        {
            get
            {
                return ResourceManager.GetString("SrvCore_UserLoginDetails", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to User logout.
        /// </summary>
        internal static string SrvCore_UserLogoutDesc
        {
            get
            {
                return ResourceManager.GetString("SrvCore_UserLogoutDesc", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to User {0} logged out from client {1}.
        /// </summary>
        internal static string SrvCore_UserLogoutDetails
        {
            get
            {
                return ResourceManager.GetString("SrvCore_UserLogoutDetails", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Alarm.
        /// </summary>
        internal static string SrvGen_Alarm
        {
            get
            {
                return ResourceManager.GetString("SrvGen_Alarm", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Device.
        /// </summary>
        internal static string SrvGen_Device
        {
            get
            {
                return ResourceManager.GetString("SrvGen_Device", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to new alarm(s).
        /// </summary>
        internal static string SrvGen_NewAlarms
        {
            get
            {
                return ResourceManager.GetString("SrvGen_NewAlarms", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to new warning(s).
        /// </summary>
        internal static string SrvGen_NewWarnings
        {
            get
            {
                return ResourceManager.GetString("SrvGen_NewWarnings", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel.
        /// </summary>
        internal static string SrvGen_Panel
        {
            get
            {
                return ResourceManager.GetString("SrvGen_Panel", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to System.
        /// </summary>
        internal static string SrvGen_System
        {
            get
            {
                return ResourceManager.GetString("SrvGen_System", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        internal static string SrvGen_Warning
        {
            get
            {
                return ResourceManager.GetString("SrvGen_Warning", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Zone.
        /// </summary>
        internal static string SrvGen_Zone
        {
            get
            {
                return ResourceManager.GetString("SrvGen_Zone", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Alarm fault.
        /// </summary>
        internal static string SrvPanel_AlarmFault
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_AlarmFault", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Alarm fault LED is on.
        /// </summary>
        internal static string SrvPanel_AlarmFaultLed
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_AlarmFaultLed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Alarm silence.
        /// </summary>
        internal static string SrvPanel_AlarmSilence
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_AlarmSilence", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Alarm silence LED is on.
        /// </summary>
        internal static string SrvPanel_AlarmSilenceLed
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_AlarmSilenceLed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Changed.
        /// </summary>
        internal static string SrvPanel_Changed
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_Changed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Communication failure.
        /// </summary>
        internal static string SrvPanel_CommFailDesc
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_CommFailDesc", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Connection to the panel lost.
        /// </summary>
        internal static string SrvPanel_CommFailDetails
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_CommFailDetails", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Connected, but the panel does not reply (the BMS settings may be wrong).
        /// </summary>
        internal static string SrvPanel_CommFailPossibleWrongBMS
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_CommFailPossibleWrongBMS", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Unable to connect to the panel.
        /// </summary>
        internal static string SrvPanel_CommFailUnableToConnect
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_CommFailUnableToConnect", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Communication with the panel restored.
        /// </summary>
        internal static string SrvPanel_CommRecovDetails
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_CommRecovDetails", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Communication started.
        /// </summary>
        internal static string SrvPanel_CommStartDesc
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_CommStartDesc", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Connected to the panel.
        /// </summary>
        internal static string SrvPanel_CommStartDetails
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_CommStartDetails", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Device changed.
        /// </summary>
        internal static string SrvPanel_DeviceChanged
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_DeviceChanged", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Device disabled (isolated).
        /// </summary>
        internal static string SrvPanel_DeviceDisabled
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_DeviceDisabled", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Device in fault.
        /// </summary>
        internal static string SrvPanel_DeviceFault
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_DeviceFault", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Fire detected by device.
        /// </summary>
        internal static string SrvPanel_DeviceFire
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_DeviceFire", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Device initialising.
        /// </summary>
        internal static string SrvPanel_DeviceInit
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_DeviceInit", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Device back to normal.
        /// </summary>
        internal static string SrvPanel_DeviceNormal
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_DeviceNormal", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Device in pre-alarm.
        /// </summary>
        internal static string SrvPanel_DevicePreAlarm
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_DevicePreAlarm", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Device removed.
        /// </summary>
        internal static string SrvPanel_DeviceRemoved
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_DeviceRemoved", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Disabled.
        /// </summary>
        internal static string SrvPanel_Disabled
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_Disabled", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Fault.
        /// </summary>
        internal static string SrvPanel_Fault
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_Fault", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Fault LED is on.
        /// </summary>
        internal static string SrvPanel_FaultLed
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_FaultLed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Fire.
        /// </summary>
        internal static string SrvPanel_Fire
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_Fire", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Fire brigade.
        /// </summary>
        internal static string SrvPanel_FireBrigade
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_FireBrigade", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Fire brigade acknowledge LED is on.
        /// </summary>
        internal static string SrvPanel_FireBrigadeLed
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_FireBrigadeLed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Fire LED is on.
        /// </summary>
        internal static string SrvPanel_FireLed
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_FireLed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Initialising.
        /// </summary>
        internal static string SrvPanel_Init
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_Init", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Normal.
        /// </summary>
        internal static string SrvPanel_Normal
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_Normal", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel disconnected.
        /// </summary>
        internal static string SrvPanel_PanelDiscted
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_PanelDiscted", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel in fault.
        /// </summary>
        internal static string SrvPanel_PanelFault
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_PanelFault", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel in fire alarm.
        /// </summary>
        internal static string SrvPanel_PanelFire
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_PanelFire", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to No connection to the panel.
        /// </summary>
        internal static string SrvPanel_PanelNoConn
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_PanelNoConn", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel back to normal.
        /// </summary>
        internal static string SrvPanel_PanelNormal
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_PanelNormal", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel in pre-alarm.
        /// </summary>
        internal static string SrvPanel_PanelPreAlarm
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_PanelPreAlarm", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel type updated.
        /// </summary>
        internal static string SrvPanel_PanelTypeUpdate
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_PanelTypeUpdate", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Pre-alarm.
        /// </summary>
        internal static string SrvPanel_PreAlarm
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_PreAlarm", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Removed.
        /// </summary>
        internal static string SrvPanel_Removed
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_Removed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message.
        /// </summary>
        internal static string SrvPanel_SpecMessage
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 10.
        /// </summary>
        internal static string SrvPanel_SpecMessage_10
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_10", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 11.
        /// </summary>
        internal static string SrvPanel_SpecMessage_11
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_11", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 12.
        /// </summary>
        internal static string SrvPanel_SpecMessage_12
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_12", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 13.
        /// </summary>
        internal static string SrvPanel_SpecMessage_13
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_13", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 14.
        /// </summary>
        internal static string SrvPanel_SpecMessage_14
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_14", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 15.
        /// </summary>
        internal static string SrvPanel_SpecMessage_15
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_15", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 16.
        /// </summary>
        internal static string SrvPanel_SpecMessage_16
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_16", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 17.
        /// </summary>
        internal static string SrvPanel_SpecMessage_17
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_17", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 18.
        /// </summary>
        internal static string SrvPanel_SpecMessage_18
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_18", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 19.
        /// </summary>
        internal static string SrvPanel_SpecMessage_19
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_19", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 2.
        /// </summary>
        internal static string SrvPanel_SpecMessage_2
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_2", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 20.
        /// </summary>
        internal static string SrvPanel_SpecMessage_20
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_20", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 21.
        /// </summary>
        internal static string SrvPanel_SpecMessage_21
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_21", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 22.
        /// </summary>
        internal static string SrvPanel_SpecMessage_22
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_22", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 23.
        /// </summary>
        internal static string SrvPanel_SpecMessage_23
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_23", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 24.
        /// </summary>
        internal static string SrvPanel_SpecMessage_24
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_24", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 25.
        /// </summary>
        internal static string SrvPanel_SpecMessage_25
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_25", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 26.
        /// </summary>
        internal static string SrvPanel_SpecMessage_26
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_26", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 27.
        /// </summary>
        internal static string SrvPanel_SpecMessage_27
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_27", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 28.
        /// </summary>
        internal static string SrvPanel_SpecMessage_28
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_28", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 29.
        /// </summary>
        internal static string SrvPanel_SpecMessage_29
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_29", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 3.
        /// </summary>
        internal static string SrvPanel_SpecMessage_3
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_3", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 30.
        /// </summary>
        internal static string SrvPanel_SpecMessage_30
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_30", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 31.
        /// </summary>
        internal static string SrvPanel_SpecMessage_31
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_31", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 32.
        /// </summary>
        internal static string SrvPanel_SpecMessage_32
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_32", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 33.
        /// </summary>
        internal static string SrvPanel_SpecMessage_33
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_33", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 34.
        /// </summary>
        internal static string SrvPanel_SpecMessage_34
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_34", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 35.
        /// </summary>
        internal static string SrvPanel_SpecMessage_35
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_35", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 36.
        /// </summary>
        internal static string SrvPanel_SpecMessage_36
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_36", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 4.
        /// </summary>
        internal static string SrvPanel_SpecMessage_4
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_4", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 8.
        /// </summary>
        internal static string SrvPanel_SpecMessage_8
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_8", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel special message 9 (panel reset).
        /// </summary>
        internal static string SrvPanel_SpecMessage_9
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SpecMessage_9", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Supply fault.
        /// </summary>
        internal static string SrvPanel_SupplyFault
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SupplyFault", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Supply fault LED is on.
        /// </summary>
        internal static string SrvPanel_SupplyFaultLed
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_SupplyFaultLed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Test.
        /// </summary>
        internal static string SrvPanel_Test
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_Test", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Test LED is on.
        /// </summary>
        internal static string SrvPanel_TestLed
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_TestLed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Fire in zone.
        /// </summary>
        internal static string SrvPanel_ZoneFire
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_ZoneFire", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Zone back to normal.
        /// </summary>
        internal static string SrvPanel_ZoneNormal
        {
            get
            {
                return ResourceManager.GetString("SrvPanel_ZoneNormal", resourceCulture);
            }
        }
    }
}
