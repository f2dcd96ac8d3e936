/*
 * Defines the duplex WCF contract between the service and its clients. ISrvWCF lists the requests
 * a client calls, and ISrvWCFCallBack lists the one-way messages the service pushes back over the
 * same channel. Every request except WGetFile returns a CommunicationResult and hands its data
 * back through out parameters, which WCF carries in the reply message. A client passes a guid to
 * WSubscribeCallBacks to receive pushed messages, sends the same kind of guid in WKeepAlive, and
 * passes one to WUnsubscribeCallBacks to stop. IWGetAllStatusParam bundles systems, panels, zones
 * and devices so that WGetAllStatus can return all of them in one reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using Newtonsoft.Json;
using Vallator.QUANOMEX;
using Vallator.QUANOMEX.OWLSrv;


//***************************************************
namespace Vallator.QUANOMEX.OWLSrv.WCF
{
    #region ISrvWCF interface

    /// <summary>
    /// CallbackContract makes the contract duplex, so it needs a binding that supports callbacks;
    /// over such a binding the service can call the ISrvWCFCallBack operations on the connected
    /// client.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ISrvWCFCallBack))]
    interface ISrvWCF
    {
        [OperationContract]
        CommunicationResult WServiceControlStop(bool bRestart);

        [OperationContract]
        CommunicationResult WSubscribeCallBacks(string guid);

        [OperationContract]
        CommunicationResult WUnsubscribeCallBacks(string guid);

        [OperationContract]
        CommunicationResult WKeepAlive(string guid);

        /// <summary>
        /// The reply has two separate outcomes: CommunicationResult says whether the call itself
        /// went through, and bOK, together with the two version strings, carries the answer to the
        /// version check.
        /// </summary>
        [OperationContract]
        CommunicationResult WVersionCheck(string sClientVersion, out string sMinClientVersion, out string sServerVersion, out bool bOK);

        [OperationContract]
        CommunicationResult WGetSerialPorts(out List<string> list);

        /// <summary>
        /// Returns a raw Stream instead of a CommunicationResult, so a failure cannot be reported
        /// through the result type that the other operations use.
        /// </summary>
        [OperationContract]
        Stream WGetFile(string sPath);

        [OperationContract]
        CommunicationResult WPutFileName(string sFileName);

        /// <summary>
        /// Takes the Stream as its only parameter, since a streamed WCF body can't share the
        /// message with other parameters; the file name has to come from a separate call such as
        /// WPutFileName.
        /// </summary>
        [OperationContract]
        CommunicationResult WPutFile(Stream fs);

        /// <summary>
        /// The out nRet is a numeric return code on top of the CommunicationResult, and sFileName
        /// returns the name of the backup that was produced.
        /// </summary>
        [OperationContract]
        CommunicationResult WBackupSystem(out string sFileName, out int nRet, User user);

        [OperationContract]
        CommunicationResult WRestoreSystem(string sFileName, out int nRet, User user);

        [OperationContract]
        CommunicationResult WFactoryResetSystem(User user);

        /// <summary>
        /// Like WSendEmail, this reports the delivery outcome in sErrorMsg and bOK, apart from the
        /// CommunicationResult, which only covers the call.
        /// </summary>
        [OperationContract]
        CommunicationResult WSendSMS(int nProvider, string sAPIKeyEncoded, string sTo, string sMessage, out string sErrorMsg, out bool bOK);

        [OperationContract]
        CommunicationResult WSendEmail(SmtpProperties smtp, string sTo, string sSubject, string sMessage, out string sErrorMsg, out bool bOK);

        [OperationContract]
        CommunicationResult WMQTTGetProperties(out MqttProperties properties);

        [OperationContract]
        CommunicationResult WMQTTSetProperties(MqttProperties properties);

        /// <summary>
        /// The licence status and data types come from the Belvofen.CALM namespace, so a client
        /// must have those types available to deserialize this reply.
        /// </summary>
        [OperationContract]
        CommunicationResult WLicenceCurrentStatus(RemoteClientInfo ri, out Belvofen.CALM.LicenceStatus status, out Belvofen.CALM.LicenceData licence);

        [OperationContract]
        CommunicationResult WLicenceGetHostUID(out string sHostUID);

        [OperationContract]
        CommunicationResult WLicenceActivate(string sAppId, string sClientName, string sHostUID, bool bUpgrade, out bool bResult, out string sLastError);

        [OperationContract]
        CommunicationResult WLicenceFileActivate(string sFile, out bool bResult, out string sLastError);

        /// <summary>
        /// Like each WQuery operation, this takes a filter string and returns the matching records
        /// as an out list.
        /// </summary>
        [OperationContract]
        CommunicationResult WQueryAuthorizedClient(string sSqlFilter, out List<AuthorizedClient> list);

        [OperationContract]
        CommunicationResult WDeleteAuthorizedClient(AuthorizedClient obj, User user);

        /// <summary>
        /// The panel, device and zone actions pair the target object with the acting User and
        /// report whether the action succeeded in bOK.
        /// </summary>
        [OperationContract]
        CommunicationResult WPanelCommand(Panel panel, PanelCmd cmd, User user, out bool bOK);

        [OperationContract]
        CommunicationResult WPanelScanStart(Panel panel, int nLoop, User user, out bool bOK);

        [OperationContract]
        CommunicationResult WPanelScanStop(Panel panel, User user);

        [OperationContract]
        CommunicationResult WDeviceRealTimeInfo(Device dev, bool bStart, User user, out bool bOK);

        [OperationContract]
        CommunicationResult WDeviceCommand(Device dev, DeviceCmd cmd, User user, out bool bOK);

        [OperationContract]
        CommunicationResult WDeviceEnable(Device dev, bool bEnable, User user, out bool bOK);

        [OperationContract]
        CommunicationResult WZoneEnable(Zone dev, bool bEnable, User user, out bool bOK);

        /// <summary>
        /// Single-item status reads take a numeric id. The list forms that follow return all
        /// matching items in one reply.
        /// </summary>
        [OperationContract]
        CommunicationResult WGetDeviceStatus(long nId, out DeviceExt sdx);

        /// <summary>
        /// nRefPanel and nRefZone are references used to narrow the returned device list.
        /// </summary>
        [OperationContract]
        CommunicationResult WGetDevicesStatus(long nRefPanel, long nRefZone, out List<DeviceExt> list);

        [OperationContract]
        CommunicationResult WGetZoneStatus(long nId, out Zone sd);

        [OperationContract]
        CommunicationResult WGetZonesStatus(out List<Zone> list);

        [OperationContract]
        CommunicationResult WGetPanelStatus(long nId, out Panel sc);

        [OperationContract]
        CommunicationResult WGetPanelsStatus(out List<Panel> list);

        [OperationContract]
        CommunicationResult WPanelLedDisplayStatusEnabled(long nPanelId, bool bEnable);

        [OperationContract]
        CommunicationResult WGetPanelLedDisplayStatus(long nPanelId, out PanelLedDisplayStatus status);

        /// <summary>
        /// bAlarm and bFault choose which kinds of active event to include in the list.
        /// </summary>
        [OperationContract]
        CommunicationResult WGetActiveEvents(bool bAlarm, bool bFault, out List<Event> list);

        [OperationContract]
        CommunicationResult WGetDisabledDevices(out List<Device> list);

        /// <summary>
        /// The logged-in User is returned through the out parameter. Values of this same User type
        /// are what the later operations take as their user argument.
        /// </summary>
        [OperationContract]
        CommunicationResult WUserLogin(string sUser, string sPassword, RemoteClientInfo ri, out User user);

        [OperationContract]
        CommunicationResult WUserLogout(string sUser, RemoteClientInfo ri);

        [OperationContract]
        CommunicationResult WLoadPanel(Panel sc);

        [OperationContract]
        CommunicationResult WUnloadPanel(Panel sc);

        /// <summary>
        /// Load, unload and reload take only the object and have no acting User, unlike the insert,
        /// update and delete operations.
        /// </summary>
        [OperationContract]
        CommunicationResult WReloadSystem(QUANOMEXSystem obj);

        /// <summary>
        /// Fills one IWGetAllStatusParam instead of needing a separate list call for systems,
        /// panels, zones and devices.
        /// </summary>
        [OperationContract]
        CommunicationResult WGetAllStatus(out IWGetAllStatusParam paramAll);

        /// <summary>
        /// Unlike the other queries, event queries are scoped by year and month as well as by the
        /// filter string.
        /// </summary>
        [OperationContract]
        CommunicationResult WQueryEvent(int nYear, int nMonth, string sSqlFilter, out List<Event> list);

        [OperationContract]
        CommunicationResult WQueryDevice(string sSqlFilter, out List<Device> list);

        [OperationContract]
        CommunicationResult WQueryZone(string sSqlFilter, out List<Zone> list);

        [OperationContract]
        CommunicationResult WQueryPanel(string sSqlFilter, out List<Panel> list);

        [OperationContract]
        CommunicationResult WQuerySystem(string sSqlFilter, out List<QUANOMEXSystem> list);

        [OperationContract]
        CommunicationResult WQueryMapLocal(string sSqlFilter, out List<MapLocal> list);

        [OperationContract]
        CommunicationResult WQueryMapIcon(string sSqlFilter, out List<MapIcon> list);

        [OperationContract]
        CommunicationResult WQueryUser(string sSqlFilter, out List<User> list);

        [OperationContract]
        CommunicationResult WQueryNotification(string sSqlFilter, out List<Notification> list);

        [OperationContract]
        CommunicationResult WQueryNotificationTarget(string sSqlFilter, out List<NotificationTarget> list);

        ////////////////////////////////////////////////////////////////
        [OperationContract]
        CommunicationResult WInsertEvent(Event obj, out long nId, User user);

        /// <summary>
        /// Each Insert operation returns the new record's id in nId. Every Insert, Update and
        /// Delete operation takes the acting User as its last argument.
        /// </summary>
        [OperationContract]
        CommunicationResult WUpdateEvent(Event obj, User user);
        ////////////////////////////////////////////////////////////////
        [OperationContract]
        CommunicationResult WInsertSystem(QUANOMEXSystem obj, out long nId, User user);

        [OperationContract]
        CommunicationResult WUpdateSystem(QUANOMEXSystem obj, User user);

        [OperationContract]
        CommunicationResult WDeleteSystem(QUANOMEXSystem obj, User user);
        ////////////////////////////////////////////////////////////////
        [OperationContract]
        CommunicationResult WInsertPanel(Panel obj, out long nId, User user);

        [OperationContract]
        CommunicationResult WUpdatePanel(Panel obj, User user);

        [OperationContract]
        CommunicationResult WDeletePanel(Panel obj, User user);
        ////////////////////////////////////////////////////////////////
        [OperationContract]
        CommunicationResult WInsertDevice(Device obj, out long nId, User user);

        [OperationContract]
        CommunicationResult WUpdateDevice(Device obj, User user);

        [OperationContract]
        CommunicationResult WDeleteDevice(Device obj, User user);
        ////////////////////////////////////////////////////////////////
        [OperationContract]
        CommunicationResult WInsertMapLocal(MapLocal obj, out long nId, User user);

        [OperationContract]
        CommunicationResult WUpdateMapLocal(MapLocal obj, User user);

        [OperationContract]
        CommunicationResult WDeleteMapLocal(MapLocal obj, User user);
        ////////////////////////////////////////////////////////////////
        [OperationContract]
        CommunicationResult WInsertMapIcon(MapIcon obj, out long nId, User user);

        [OperationContract]
        CommunicationResult WUpdateMapIcon(MapIcon obj, User user);

        [OperationContract]
        CommunicationResult WDeleteMapIcon(MapIcon obj, User user);
        ////////////////////////////////////////////////////////////////
        [OperationContract]
        CommunicationResult WInsertUser(User obj, out long nId, User user);

        /// <summary>
        /// WUpdateUser and WDeleteUser take two User values: obj is the record being changed and
        /// user is the one making the change.
        /// </summary>
        [OperationContract]
        CommunicationResult WUpdateUser(User obj, User user);

        [OperationContract]
        CommunicationResult WDeleteUser(User obj, User user);
        ////////////////////////////////////////////////////////////////
        [OperationContract]
        CommunicationResult WInsertZone(Zone obj, out long nId, User user);

        [OperationContract]
        CommunicationResult WUpdateZone(Zone obj, User user);

        [OperationContract]
        CommunicationResult WDeleteZone(Zone obj, User user);
        ////////////////////////////////////////////////////////////////
        [OperationContract]
        CommunicationResult WGetVariable(string sVar, out string sValue, User user);

        /// <summary>
        /// Variables are keyed by the sVar string and hold string values. Get, set and delete all
        /// take the acting User.
        /// </summary>
        [OperationContract]
        CommunicationResult WSetVariable(string sVar, string sValue, User user);

        [OperationContract]
        CommunicationResult WDeleteVariable(string sVar, User user);

        ////////////////////////////////////////////////////////////////
        [OperationContract]
        CommunicationResult WInsertNotification(Notification obj, out long nId, User user);

        [OperationContract]
        CommunicationResult WUpdateNotification(Notification obj, User user);

        [OperationContract]
        CommunicationResult WDeleteNotification(Notification obj, User user);
        ////////////////////////////////////////////////////////////////
        [OperationContract]
        CommunicationResult WInsertNotificationTarget(NotificationTarget obj, out long nId, User user);

        [OperationContract]
        CommunicationResult WUpdateNotificationTarget(NotificationTarget obj, User user);

        [OperationContract]
        CommunicationResult WDeleteNotificationTarget(NotificationTarget obj, User user);
    }

    #endregion
    //***************************************************
    #region ISrvWCFCallBack

    interface ISrvWCFCallBack
    {
        /// <summary>
        /// With IsOneWay the service does not wait for a reply message, which is why each callback
        /// must return void. AsyncPattern = false declares these as plain synchronous methods
        /// rather than a Begin/End pair.
        /// </summary>
        [OperationContract(IsOneWay = true, AsyncPattern = false)]
        void WCBNewEvent(Event evt);

        [OperationContract(IsOneWay = true, AsyncPattern = false)]
        void WCBResetPanel(Panel sc);

        [OperationContract(IsOneWay = true, AsyncPattern = false)]
        void WCBDeviceInfo(DeviceExt device, bool bParam);
    }

    #endregion
    //***************************************************
    #region IWGetAllStatusParam struct

    [Serializable]
    [KnownType(typeof(QUANOMEXSystem))]
    [KnownType(typeof(Panel))]
    [KnownType(typeof(Zone))]
    [KnownType(typeof(DeviceExt))]
    [DataContract]
    public struct IWGetAllStatusParam
    {
        /// <summary>
        /// When a type has both [Serializable] and [DataContract], the DataContractSerializer
        /// follows the DataContract rules, so only the [DataMember] arrays are sent. The KnownType
        /// attributes register the array element types with the serializer.
        /// </summary>
        [DataMember]
        public QUANOMEXSystem[] ListSystems;

        [DataMember]
        public Panel[] ListPanels;

        [DataMember]
        public Zone[] ListZones;

        /// <summary>
        /// Because this is a struct, a default IWGetAllStatusParam holds four null arrays, so a
        /// reader must handle a list that was never filled.
        /// </summary>
        [DataMember]
        public DeviceExt[] ListDevices;
    }

    //***************************************************
    #endregion
}
