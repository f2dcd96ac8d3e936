/*
 * Starts the server once per test class through a shared fixture, then calls its ISrvWCF contract
 * over net.tcp the way a client would. It checks return codes, rows read back, logged events,
 * callbacks and files in the service folder. Each test opens its own Client from the shared
 * ServiceRunner and makes its changes as the Admin user. Most tests delete what they create, so
 * later tests in the class see the same starting data. BackupRestoreAndFactoryReset starts a
 * runner of its own instead, because it overwrites and wipes the configuration. The pushed-event
 * list Client.NewEvents is read only while holding a lock on the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Vallator.QUANOMEX.OWLSrv.WCF;
using Xunit;
using static Belvofen.CALM;

namespace Vallator.QUANOMEX.OWLSrv.Tests
{
    /// <summary>
    /// xUnit creates one of these for the test class through IClassFixture and disposes it after
    /// the last test. If Start throws, the constructor disposes the runner itself before
    /// rethrowing, because an object whose constructor failed is never disposed.
    /// </summary>
    public class ClientJobFixture : IDisposable
    {
        public readonly ServiceRunner Runner = new ServiceRunner();

        public ClientJobFixture()
        {
            try
            {
                Runner.Start();
            }
            catch
            {
                Runner.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            Runner.Dispose();
        }
    }

    /// <summary>
    /// The client jobs of ISrvWCF that need no panel, mail server, SMS gateway or broker, called
    /// over net.tcp as the operator's program calls them.
    /// </summary>
    public class ClientJobTests : IClassFixture<ClientJobFixture>
    {
        /// <summary>
        /// A locally built user passed as the acting user in writes. Its Id 1 and Administrator
        /// level match the admin row that the login test reads back.
        /// </summary>
        private static readonly User Admin = new User { Id = 1, Name = "admin", AccessLevel = UserAccessLevel.Administrator, Active = true };
        private static readonly RemoteClientInfo Ri = new RemoteClientInfo { UUID = "client-1", Version = "1.2.0.16", IPAddress = "127.0.0.1" };
        private readonly ServiceRunner _runner;

        public ClientJobTests(ClientJobFixture fixture)
        {
            _runner = fixture.Runner;
        }

        /// <summary>
        /// Returns base64 of 16 random salt bytes followed by 20 bytes of Rfc2898 (PBKDF2, 10000
        /// iterations). That is 36 bytes, or 48 base64 characters, in the stored password format
        /// the login test verifies. Because the salt is random, two calls for the same password
        /// give different strings.
        /// </summary>
        private static string Hash(string sPassword)
        {
            byte[] salt = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                rng.GetBytes(salt);
            return Convert.ToBase64String(salt.Concat(new Rfc2898DeriveBytes(sPassword, salt, 10000).GetBytes(20)).ToArray());
        }

        /// <summary>A TCP system on 127.0.0.1 at a port nothing listens on, with one panel.</summary>
        private static QUANOMEXSystem AddSystem(ISrvWCF srv, string sName, out Panel panel)
        {
            // The out arguments write the new row ids straight into sys.Id and panel.Id. This
            // keeps the caller's objects equal to the rows that later queries return.
            QUANOMEXSystem sys = new QUANOMEXSystem { SystemNumber = 1, CommType = SystemComType.TCP, IPAddress = "127.0.0.1", Port = ServiceRunner.FreePort(), SerialCommsParam = "", Description = sName };
            Assert.Equal(CommunicationResult.Ok, srv.WInsertSystem(sys, out sys.Id, Admin));
            panel = new Panel { RefSystem = sys.Id, PanelNumber = 1, PanType = PanelType.Gekko, Description = sName + " panel", AddressableDevices = true };
            Assert.Equal(CommunicationResult.Ok, srv.WInsertPanel(panel, out panel.Id, Admin));
            return sys;
        }

        /// <summary>
        /// True when the active events hold the disconnected event for this panel. The reload test
        /// uses this as its sign of whether the panel is currently loaded.
        /// </summary>
        private static bool Disconnected(ISrvWCF srv, long nPanelId)
        {
            srv.WGetActiveEvents(false, true, out List<Event> list);
            return list.Any(e => e.RefPanel == nPanelId && e.Description == "SrvPanel_PanelDiscted");
        }

        /// <summary>
        /// Copies the streamed download into memory. Both streams are disposed so the transfer is
        /// closed before the bytes are compared.
        /// </summary>
        private static byte[] GetFile(ServiceRunner runner, Client c, string sPath)
        {
            using (Stream s = c.Srv.WGetFile(sPath))
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// An upload takes two calls, the name and then the content. A name serves only one upload,
        /// so every put needs its own WPutFileName first.
        /// </summary>
        private static void PutFile(ISrvWCF srv, string sPath, byte[] data)
        {
            Assert.Equal(CommunicationResult.Ok, srv.WPutFileName(sPath));
            Assert.Equal(CommunicationResult.Ok, srv.WPutFile(new MemoryStream(data)));
        }

        [Fact]
        public void SessionVersionCheckAndCallbacksOfStoredEvents()
        {
            using (Client c1 = _runner.Connect())
            using (Client c2 = _runner.Connect())
            {
                ISrvWCF srv = c1.Srv;
                foreach (var check in new[] { Tuple.Create("1.2.0.15", false), Tuple.Create("1.1.99.99", false), Tuple.Create("1.2.0.16", true), Tuple.Create("1.3.0.0", true), Tuple.Create("2.0.0.0", true) })
                {
                    Assert.Equal(CommunicationResult.Ok, srv.WVersionCheck(check.Item1, out string sMin, out string sServer, out bool bOK));
                    Assert.True(check.Item2 == bOK, check.Item1);
                    Assert.Equal("1.2.0.16", sMin);
                    // The server reports the assembly version of SrvCore, so this only matches
                    // when the tests run against the same build.
                    Assert.Equal(typeof(SrvCore).Assembly.GetName().Version.ToString(), sServer);
                }

                // Only sGuid1 is subscribed at first; c2 only sends keep-alives. That is why c2
                // must receive nothing from the first reload.
                string sGuid1 = Guid.NewGuid().ToString(), sGuid2 = Guid.NewGuid().ToString();
                Assert.Equal(CommunicationResult.Ok, srv.WSubscribeCallBacks(sGuid1));
                Assert.Equal(CommunicationResult.Ok, srv.WKeepAlive(sGuid1));
                Assert.Equal(CommunicationResult.Ok, c2.Srv.WKeepAlive(sGuid2));
                QUANOMEXSystem sys = AddSystem(srv, "Session", out Panel panel);
                try
                {
                    // Loading the system makes the panel's connection fail; SrvCore stores that event and pushes it.
                    Assert.Equal(CommunicationResult.Ok, srv.WReloadSystem(sys));
                    // Pushed events are collected on the client, so the test polls for them under
                    // the list's lock until one for this panel arrives.
                    ServiceRunner.WaitUntil(() => { lock (c1.NewEvents) return c1.NewEvents.Any(e => e.RefPanel == panel.Id); }, 60, "callback of the comm failure");
                    Event evt;
                    lock (c1.NewEvents)
                        evt = c1.NewEvents.Last(e => e.RefPanel == panel.Id);
                    Assert.Equal("SrvPanel_CommFailDesc", evt.Description);
                    Assert.Equal(EventType.Warning, evt.Type);
                    Assert.Equal("Session panel", evt.Panel);
                    Assert.Equal("Session", evt.System);
                    // Besides being pushed, the comm-failure event must also be stored with both
                    // the panel and system references.
                    Assert.Contains(ServiceRunner.Events(srv, "SrvPanel_CommFailDesc"), e => e.RefPanel == panel.Id && e.RefSystem == sys.Id);
                    Assert.Empty(c2.NewEvents);

                    // Once unsubscribed, a client gets no more events; a newly subscribed one does.
                    Assert.Equal(CommunicationResult.Ok, srv.WUnsubscribeCallBacks(sGuid1));
                    Assert.Equal(CommunicationResult.Ok, c2.Srv.WSubscribeCallBacks(sGuid2));
                    // Counted before the second reload, so any further push to the unsubscribed c1
                    // would raise the count.
                    int nCount;
                    lock (c1.NewEvents)
                        nCount = c1.NewEvents.Count;
                    Assert.Equal(CommunicationResult.Ok, srv.WReloadSystem(sys));
                    ServiceRunner.WaitUntil(() => { lock (c2.NewEvents) return c2.NewEvents.Any(e => e.RefPanel == panel.Id); }, 60, "callback to the second client");
                    lock (c1.NewEvents)
                        Assert.Equal(nCount, c1.NewEvents.Count);
                    c2.Srv.WUnsubscribeCallBacks(sGuid2);
                }
                finally
                {
                    // The panel is deleted before its system. These cleanup calls assert nothing,
                    // so a test failure above is not hidden by them.
                    srv.WDeletePanel(panel, Admin);
                    srv.WDeleteSystem(sys, Admin);
                }
            }
        }

        [Fact]
        public void UsersLoginLogoutAndCrud()
        {
            using (Client c = _runner.Connect())
            {
                ISrvWCF srv = c.Srv;
                // The seeded admin logs in with an empty password and gets Id 1.
                Assert.Equal(CommunicationResult.Ok, srv.WUserLogin("admin", "", Ri, out User admin));
                Assert.Equal(1, admin.Id);
                Assert.Equal(UserAccessLevel.Administrator, admin.AccessLevel);
                // Details hold a resource key and its arguments joined by §: the user name, then
                // the UUID from Ri.
                Assert.Contains(ServiceRunner.Events(srv, "SrvCore_UserLoginDesc"), e => e.Details == "SrvCore_UserLoginDetails§admin§client-1" && e.Type == EventType.Event);
                Assert.Equal(CommunicationResult.Ok, srv.WUserLogout("admin", Ri));
                Assert.Contains(ServiceRunner.Events(srv, "SrvCore_UserLogoutDesc"), e => e.Details == "SrvCore_UserLogoutDetails§admin§client-1");

                // The apostrophe in the name tests quoting. The later query doubles it SQL-style
                // ('oper''1') to find the row.
                User user = new User { Name = "oper'1", Password = Hash("secret"), AccessLevel = UserAccessLevel.Operator, Observations = "night shift", Active = true };
                Assert.Equal(CommunicationResult.Ok, srv.WInsertUser(user, out user.Id, admin));
                Assert.True(user.Id > 1);
                Assert.Equal(CommunicationResult.Ok, srv.WQueryUser("Id=" + user.Id, out List<User> list));
                // The comparison is element by element through User equality, so every field
                // written must come back unchanged.
                Assert.Equal(new[] { user }, list);
                user.AccessLevel = UserAccessLevel.Engineer;
                user.Observations = "day shift";
                user.Active = false;
                Assert.Equal(CommunicationResult.Ok, srv.WUpdateUser(user, admin));
                srv.WQueryUser("Name='oper''1'", out list);
                Assert.Equal(new[] { user }, list);
                Assert.Equal(CommunicationResult.Ok, srv.WDeleteUser(user, admin));
                srv.WQueryUser("Id=" + user.Id, out list);
                Assert.Empty(list);
            }
        }

        [Fact]
        public void LoginChecksPbkdf2PasswordAndLogsOnlySuccess()
        {
            using (Client c = _runner.Connect())
            {
                ISrvWCF srv = c.Srv;
                User user = new User { Name = "pbkdf2user", Password = Hash("Right pass"), AccessLevel = UserAccessLevel.Operator, Observations = "", Active = true };
                srv.WInsertUser(user, out user.Id, Admin);
                try
                {
                    Assert.Equal(CommunicationResult.Ok, srv.WUserLogin("pbkdf2user", "Right pass", Ri, out User logged));
                    Assert.Equal(user.Id, logged.Id);
                    Assert.Equal(UserAccessLevel.Operator, logged.AccessLevel);
                    // Failed logins still return Ok and signal failure only through Id 0. "right
                    // pass" differs from the stored password only in case, so the check is
                    // case-sensitive. "admin" with "x" fails because its password is empty.
                    foreach (var login in new[] { Tuple.Create("pbkdf2user", "right pass"), Tuple.Create("pbkdf2user", ""), Tuple.Create("nobody", ""), Tuple.Create("admin", "x") })
                    {
                        Assert.Equal(CommunicationResult.Ok, srv.WUserLogin(login.Item1, login.Item2, Ri, out logged));
                        Assert.True(logged.Id == 0, login.Item1 + "/" + login.Item2);
                    }
                    // Exactly one login event names pbkdf2user, from the one successful login, and
                    // none names the unknown user.
                    Assert.Single(ServiceRunner.Events(srv, "SrvCore_UserLoginDesc"), e => e.Details.Contains("§pbkdf2user§"));
                    Assert.DoesNotContain(ServiceRunner.Events(srv, "SrvCore_UserLoginDesc"), e => e.Details.Contains("§nobody§"));
                }
                finally
                {
                    srv.WDeleteUser(user, Admin);
                }
            }
        }

        [Fact]
        public void LicenceTrialAllowsThisPcOnly()
        {
            using (Client c = _runner.Connect())
            {
                ISrvWCF srv = c.Srv;
                // Set two seconds early so that rounding of the stored LastAccess still falls
                // inside the expected range.
                DateTime dtStart = DateTime.Now.AddSeconds(-2);
                RemoteClientInfo riHere = new RemoteClientInfo { UUID = Environment.MachineName, Version = "1.2.0.16", IPAddress = "127.0.0.1" };
                RemoteClientInfo riOther = new RemoteClientInfo { UUID = "OTHER-PC-UUID", Version = "1.2.0.16", IPAddress = "127.0.0.1" };
                // The UUID is this machine's name, which is also the host UID. In the trial
                // period, the first client asking is authorized and becomes the only entry.
                Assert.Equal(CommunicationResult.Ok, srv.WLicenceCurrentStatus(riHere, out LicenceStatus status, out LicenceData licence));
                Assert.Equal(LicenceStatus.NotLicensedExperimentalPeriod, status);
                Assert.Equal("FB=1", licence.Limits);
                Assert.Equal(CommunicationResult.Ok, srv.WQueryAuthorizedClient("", out List<AuthorizedClient> list));
                AuthorizedClient here = Assert.Single(list);
                Assert.Equal(Environment.MachineName, here.UUID);
                Assert.InRange(here.LastAccess, dtStart, DateTime.Now.AddSeconds(1));
                // A second PC is rejected while the single place is taken, and it is not added to
                // the list.
                Assert.Equal(CommunicationResult.ClientRejected, srv.WLicenceCurrentStatus(riOther, out status, out licence));
                srv.WQueryAuthorizedClient("", out list);
                Assert.Single(list);

                Assert.Equal(CommunicationResult.Ok, srv.WLicenceGetHostUID(out string sHostUID));
                Assert.Equal(Environment.MachineName, sHostUID);
                // Both activation paths return Ok but report failure through bResult and the error
                // text.
                Assert.Equal(CommunicationResult.Ok, srv.WLicenceActivate("OWL", "client", sHostUID, false, out bool bResult, out string sError));
                Assert.False(bResult);
                Assert.Equal("The licence server refused the activation", sError);
                Assert.Equal(CommunicationResult.Ok, srv.WLicenceFileActivate("license.lic", out bResult, out sError));
                Assert.False(bResult);
                Assert.Equal("The licence server refused the activation file", sError);

                // Deleting this PC frees the only place: the other PC takes it and this one is refused.
                Assert.Equal(CommunicationResult.Ok, srv.WDeleteAuthorizedClient(here, Admin));
                srv.WQueryAuthorizedClient("", out list);
                Assert.Empty(list);
                Assert.Equal(CommunicationResult.Ok, srv.WLicenceCurrentStatus(riOther, out status, out licence));
                srv.WQueryAuthorizedClient("UUID='OTHER-PC-UUID'", out list);
                AuthorizedClient other = Assert.Single(list);
                Assert.Equal(CommunicationResult.ClientRejected, srv.WLicenceCurrentStatus(riHere, out status, out licence));
                srv.WDeleteAuthorizedClient(other, Admin);
                // Once the other PC's entry is removed, this PC is authorized again and is the
                // only entry.
                Assert.Equal(CommunicationResult.Ok, srv.WLicenceCurrentStatus(riHere, out status, out licence));
                srv.WQueryAuthorizedClient("", out list);
                Assert.Equal(Environment.MachineName, Assert.Single(list).UUID);
            }
        }

        [Fact]
        public void ConfigurationCrudOfSystemsPanelsZonesDevices()
        {
            using (Client c = _runner.Connect())
            {
                ISrvWCF srv = c.Srv;
                // The apostrophe in the description tests quoting on insert, update and query.
                QUANOMEXSystem sys = new QUANOMEXSystem { SystemNumber = 7, CommType = SystemComType.TCP, IPAddress = "127.0.0.1", Port = ServiceRunner.FreePort(), SerialCommsParam = "", CommTimeOut = 800, CommRetries = 1, Description = "North's wing", LoopPresentation = 1, LoopsPerPanel = 2 };
                Assert.Equal(CommunicationResult.Ok, srv.WInsertSystem(sys, out sys.Id, Admin));
                Panel panel = new Panel { RefSystem = sys.Id, PanelNumber = 2, PanType = PanelType.OctoPlus, Description = "Panel A", AddressableDevices = true };
                Assert.Equal(CommunicationResult.Ok, srv.WInsertPanel(panel, out panel.Id, Admin));
                Zone zone = new Zone { RefSystem = sys.Id, ZoneNumber = 3, Description = "Hall" };
                Assert.Equal(CommunicationResult.Ok, srv.WInsertZone(zone, out zone.Id, Admin));
                Device dev = new Device { RefPanel = panel.Id, RefZone = zone.Id, Loop = 1, Address = 5, DevType = DeviceType.OpticalDetector, Description = "Smoke 5", CameraURL = "http://127.0.0.1/cam" };
                Assert.Equal(CommunicationResult.Ok, srv.WInsertDevice(dev, out dev.Id, Admin));
                Assert.True(sys.Id > 0 && panel.Id > 0 && zone.Id > 0 && dev.Id > 0);

                Assert.Equal(CommunicationResult.Ok, srv.WQuerySystem("Id=" + sys.Id, out List<QUANOMEXSystem> systems));
                Assert.Equal(new[] { sys }, systems);
                Assert.Equal(CommunicationResult.Ok, srv.WQueryPanel("RefSystem=" + sys.Id, out List<Panel> panels));
                Assert.Equal(new[] { panel }, panels);
                Assert.Equal(CommunicationResult.Ok, srv.WQueryZone("RefSystem=" + sys.Id + " AND ZoneNumber=3", out List<Zone> zones));
                Assert.Equal(new[] { zone }, zones);
                Assert.Equal(CommunicationResult.Ok, srv.WQueryDevice("RefPanel=" + panel.Id + " AND Address=5", out List<Device> devices));
                Assert.Equal(new[] { dev }, devices);

                sys.Description = "South";
                sys.CommRetries = 3;
                panel.Description = "Panel B";
                zone.ZoneNumber = 4;
                dev.Address = 6;
                dev.Description = "Heat 6";
                dev.DevType = DeviceType.HeatDetector;
                Assert.Equal(CommunicationResult.Ok, srv.WUpdateSystem(sys, Admin));
                Assert.Equal(CommunicationResult.Ok, srv.WUpdatePanel(panel, Admin));
                Assert.Equal(CommunicationResult.Ok, srv.WUpdateZone(zone, Admin));
                Assert.Equal(CommunicationResult.Ok, srv.WUpdateDevice(dev, Admin));
                srv.WQuerySystem("Description='South'", out systems);
                Assert.Equal(new[] { sys }, systems);
                srv.WQueryPanel("Id=" + panel.Id, out panels);
                Assert.Equal(new[] { panel }, panels);
                srv.WQueryZone("Id=" + zone.Id, out zones);
                Assert.Equal(new[] { zone }, zones);
                srv.WQueryDevice("RefZone=" + zone.Id, out devices);
                Assert.Equal(new[] { dev }, devices);
                // Updating an Id that has no row gives Error rather than Ok.
                Assert.Equal(CommunicationResult.Error, srv.WUpdateSystem(new QUANOMEXSystem { Id = 99999, IPAddress = "", SerialCommsParam = "", Description = "" }, Admin));

                Assert.Equal(CommunicationResult.Ok, srv.WDeleteDevice(dev, Admin));
                Assert.Equal(CommunicationResult.Ok, srv.WDeleteZone(zone, Admin));
                Assert.Equal(CommunicationResult.Ok, srv.WDeletePanel(panel, Admin));
                Assert.Equal(CommunicationResult.Ok, srv.WDeleteSystem(sys, Admin));
                // After the deletes, all four queries must come back empty.
                srv.WQueryDevice("Id=" + dev.Id, out devices);
                srv.WQueryZone("Id=" + zone.Id, out zones);
                srv.WQueryPanel("Id=" + panel.Id, out panels);
                srv.WQuerySystem("Id=" + sys.Id, out systems);
                Assert.Empty(devices);
                Assert.Empty(zones);
                Assert.Empty(panels);
                Assert.Empty(systems);
            }
        }

        [Fact]
        public void ConfigurationDeletesCascadeToDevicesAndIcons()
        {
            using (Client c = _runner.Connect())
            {
                ISrvWCF srv = c.Srv;
                QUANOMEXSystem sys = AddSystem(srv, "Cascade", out Panel panel);
                Zone zone = new Zone { RefSystem = sys.Id, ZoneNumber = 1, Description = "Z1" };
                srv.WInsertZone(zone, out zone.Id, Admin);
                Device dev = new Device { RefPanel = panel.Id, RefZone = zone.Id, Loop = 1, Address = 1, Description = "D1", CameraURL = "" };
                srv.WInsertDevice(dev, out dev.Id, Admin);
                MapLocal map = new MapLocal { MapName = "Cascade", MapImage = "none.png", Scale = 100 };
                srv.WInsertMapLocal(map, out map.Id, Admin);
                // One icon each for the zone, the device and the panel, linked through TypeRef and
                // RefTo.
                foreach (var to in new[] { Tuple.Create(MapTypeRef.Zone, zone.Id), Tuple.Create(MapTypeRef.Device, dev.Id), Tuple.Create(MapTypeRef.Panel, panel.Id) })
                    srv.WInsertMapIcon(new MapIcon { MapIconName = to.Item1.ToString(), RefMap = map.Id, TypeRef = to.Item1, RefTo = to.Item2 }, out long nIcon, Admin);

                // A deleted zone leaves its devices without zone and takes its icons along.
                srv.WDeleteZone(zone, Admin);
                srv.WQueryDevice("Id=" + dev.Id, out List<Device> devices);
                // The device survives the zone delete, with RefZone set to 0.
                Assert.Equal(0, Assert.Single(devices).RefZone);
                srv.WQueryMapIcon("RefMap=" + map.Id, out List<MapIcon> icons);
                // Types are compared as sorted numbers, so the order the query returns does not
                // matter. Only the zone's icon is gone.
                Assert.Equal(new[] { (int)MapTypeRef.Device, (int)MapTypeRef.Panel }, icons.Select(i => (int)i.TypeRef).OrderBy(n => n));

                // A deleted panel takes its devices and their icons along.
                srv.WDeletePanel(panel, Admin);
                srv.WQueryDevice("RefPanel=" + panel.Id, out devices);
                // Besides the devices, the panel's own icon also goes: the map ends up with no
                // icons.
                Assert.Empty(devices);
                srv.WQueryMapIcon("RefMap=" + map.Id, out icons);
                Assert.Empty(icons);
                srv.WDeleteMapLocal(map, Admin);
                srv.WDeleteSystem(sys, Admin);
            }
        }

        [Fact]
        public void ReloadSystemLoadAndUnloadPanelWithoutReachablePanel()
        {
            using (Client c = _runner.Connect())
            {
                ISrvWCF srv = c.Srv;
                QUANOMEXSystem sys = AddSystem(srv, "Loader", out Panel panel);
                try
                {
                    // The system is inserted but not loaded yet, so there is no disconnection
                    // event.
                    Assert.False(Disconnected(srv, panel.Id));
                    Assert.Equal(CommunicationResult.Ok, srv.WReloadSystem(sys));
                    // Checked without waiting: the event is already there when WReloadSystem
                    // returns.
                    Assert.True(Disconnected(srv, panel.Id));
                    Assert.Equal(CommunicationResult.Ok, srv.WUnloadPanel(panel));
                    Assert.False(Disconnected(srv, panel.Id));
                    Assert.Equal(CommunicationResult.Ok, srv.WLoadPanel(panel));
                    Assert.True(Disconnected(srv, panel.Id));

                    // A panel disabled from software is unloaded, and loaded again once enabled.
                    panel.Status = PanelStatus.SoftDisabled;
                    srv.WUpdatePanel(panel, Admin);
                    Assert.False(Disconnected(srv, panel.Id));
                    panel.Status = PanelStatus.Normal;
                    srv.WUpdatePanel(panel, Admin);
                    Assert.True(Disconnected(srv, panel.Id));

                    // Deleting the system unloads it.
                    srv.WDeleteSystem(sys, Admin);
                    Assert.False(Disconnected(srv, panel.Id));
                }
                finally
                {
                    srv.WDeletePanel(panel, Admin);
                    srv.WDeleteSystem(sys, Admin);
                }
            }
        }

        [Fact]
        public void MapsIconsAndTheirImageFile()
        {
            using (Client c = _runner.Connect())
            {
                ISrvWCF srv = c.Srv;
                // 70000 seeded random bytes, the same on every run and more than 64 KiB.
                byte[] image = new byte[70000];
                new Random(5).NextBytes(image);
                PutFile(srv, "Maps\\plan.png", image);
                string sFile = Path.Combine(_runner.Dir, "Maps", "plan.png");
                // The backslash name lands as Maps/plan.png under the runner's folder.
                Assert.Equal(image, File.ReadAllBytes(sFile));
                Assert.Equal(image, GetFile(_runner, c, "Maps\\plan.png"));
                // Each file name serves one upload only.
                Assert.Equal(CommunicationResult.Error, srv.WPutFile(new MemoryStream(image)));

                MapLocal map1 = new MapLocal { MapName = "Ground", MapImage = "plan.png", IsDefault = true, Scale = 80 };
                Assert.Equal(CommunicationResult.Ok, srv.WInsertMapLocal(map1, out map1.Id, Admin));
                MapLocal map2 = new MapLocal { MapName = "Ground copy", MapImage = "plan.png", ParentMapId = map1.Id, Scale = 100 };
                Assert.Equal(CommunicationResult.Ok, srv.WInsertMapLocal(map2, out map2.Id, Admin));
                map1.MapName = "Ground floor";
                Assert.Equal(CommunicationResult.Ok, srv.WUpdateMapLocal(map1, Admin));
                // The filter string may carry an ORDER BY tail, which fixes the order that
                // Assert.Equal compares.
                Assert.Equal(CommunicationResult.Ok, srv.WQueryMapLocal("MapImage='plan.png' ORDER BY Id", out List<MapLocal> maps));
                Assert.Equal(new[] { map1, map2 }, maps);

                MapIcon icon = new MapIcon { MapIconName = "Door", RefMap = map1.Id, RefTo = map2.Id, TypeRef = MapTypeRef.Map, X = 10, Y = 20, Scale = 50, LabelOptions = 1 };
                Assert.Equal(CommunicationResult.Ok, srv.WInsertMapIcon(icon, out icon.Id, Admin));
                icon.X = 30;
                Assert.Equal(CommunicationResult.Ok, srv.WUpdateMapIcon(icon, Admin));
                Assert.Equal(CommunicationResult.Ok, srv.WQueryMapIcon("RefMap=" + map1.Id, out List<MapIcon> icons));
                Assert.Equal(new[] { icon }, icons);
                Assert.Equal(CommunicationResult.Ok, srv.WDeleteMapIcon(icon, Admin));
                srv.WQueryMapIcon("Id=" + icon.Id, out icons);
                Assert.Empty(icons);
                MapIcon icon2 = new MapIcon { MapIconName = "Link", RefMap = map2.Id, RefTo = map1.Id, TypeRef = MapTypeRef.Map };
                srv.WInsertMapIcon(icon2, out icon2.Id, Admin);

                // The image goes with the last map using it; a map's icons and icons linking to it go with it.
                Assert.Equal(CommunicationResult.Ok, srv.WDeleteMapLocal(map1, Admin));
                // The image stays because map2 still uses plan.png.
                Assert.True(File.Exists(sFile));
                // icon2 sits on map2 but links to map1, so deleting map1 removes it.
                srv.WQueryMapIcon("Id=" + icon2.Id, out icons);
                Assert.Empty(icons);
                Assert.Equal(CommunicationResult.Ok, srv.WDeleteMapLocal(map2, Admin));
                Assert.False(File.Exists(sFile));
                srv.WQueryMapLocal("MapImage='plan.png'", out maps);
                Assert.Empty(maps);

                // A file outside the service folder is not written.
                string sOutside = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                // Setting the name succeeds; only the upload itself is refused.
                Assert.Equal(CommunicationResult.Ok, srv.WPutFileName(sOutside));
                Assert.Equal(CommunicationResult.Error, srv.WPutFile(new MemoryStream(image)));
                Assert.False(File.Exists(sOutside));
            }
        }

        [Fact]
        public void VariablesSetGetDelete()
        {
            using (Client c = _runner.Connect())
            {
                ISrvWCF srv = c.Srv;
                // Quotes in both the name and the value must round-trip unchanged.
                Assert.Equal(CommunicationResult.Ok, srv.WSetVariable("Test'Var", "it's one", Admin));
                Assert.Equal(CommunicationResult.Ok, srv.WGetVariable("Test'Var", out string sValue, Admin));
                Assert.Equal("it's one", sValue);
                Assert.Equal(CommunicationResult.Ok, srv.WSetVariable("Test'Var", "two", Admin));
                srv.WGetVariable("Test'Var", out sValue, Admin);
                Assert.Equal("two", sValue);
                Assert.Equal(CommunicationResult.Ok, srv.WDeleteVariable("Test'Var", Admin));
                Assert.Equal(CommunicationResult.Ok, srv.WGetVariable("Test'Var", out sValue, Admin));
                // A deleted variable reads as an empty string with Ok, not as an error.
                Assert.Equal("", sValue);
            }
        }

        [Fact]
        public void EventsInsertUpdateAndQueryByMonth()
        {
            using (Client c = _runner.Connect())
            {
                ISrvWCF srv = c.Srv;
                DateTime dtNow = DateTime.Now;
                // Drops the sub-second ticks, so 12:00:00.734 becomes 12:00:00. This makes the
                // whole-second time the exact value that the later Assert.Equal compares.
                dtNow = dtNow.AddTicks(-(dtNow.Ticks % TimeSpan.TicksPerSecond));
                Event evt = new Event { Type = EventType.Alarm, DateTime = dtNow, RefSystem = 1, System = "Sys", RefPanel = 2, Panel = "Pan", RefZone = 3, Zone = "Zone's", RefDevice = 4, Device = "Dev", Description = "TestEvt_Client", Details = "first" };
                Assert.Equal(CommunicationResult.Ok, srv.WInsertEvent(evt, out evt.Id, Admin));
                Assert.True(evt.Id > 0);
                // The filter matches Type=1 against the Alarm event inserted just before.
                Assert.Equal(CommunicationResult.Ok, srv.WQueryEvent(dtNow.Year, dtNow.Month, "Description='TestEvt_Client' AND Type=1", out List<Event> list));
                Assert.Equal(new[] { evt }, list);
                evt.Details = "second";
                evt.Type = EventType.Warning;
                Assert.Equal(CommunicationResult.Ok, srv.WUpdateEvent(evt, Admin));
                srv.WQueryEvent(dtNow.Year, dtNow.Month, "Id=" + evt.Id, out list);
                Assert.Equal(new[] { evt }, list);

                // A month without database answers empty and creates none; an event goes to its own month.
                Assert.Equal(CommunicationResult.Ok, srv.WQueryEvent(2001, 1, "", out list));
                Assert.Empty(list);
                // Event databases are files named FMDataDB_ followed by year and month, so January
                // 2001 would be FMDataDB_200101.dat.
                Assert.False(File.Exists(Path.Combine(_runner.Dir, "FMDataDB_200101.dat")));
                Event old = new Event { Type = EventType.Event, DateTime = new DateTime(2002, 3, 4, 5, 6, 7), Description = "TestEvt_Old", Details = "", System = "", Panel = "", Zone = "", Device = "" };
                Assert.Equal(CommunicationResult.Ok, srv.WInsertEvent(old, out old.Id, Admin));
                srv.WQueryEvent(2002, 3, "", out list);
                Assert.Equal(new[] { old }, list);
                Assert.True(File.Exists(Path.Combine(_runner.Dir, "FMDataDB_200203.dat")));
                Assert.Empty(ServiceRunner.Events(srv, "TestEvt_Old"));
            }
        }

        [Fact]
        public void SerialPortsOfThisMachine()
        {
            using (Client c = _runner.Connect())
            {
                Assert.Equal(CommunicationResult.Ok, c.Srv.WGetSerialPorts(out List<string> list));
                // A null list from the server counts as no ports. Both sides are sorted, because
                // the order of port names is not fixed.
                Assert.Equal(System.IO.Ports.SerialPort.GetPortNames().OrderBy(s => s), (list ?? new List<string>()).OrderBy(s => s));
            }
        }

        [Fact]
        public void BackupRestoreAndFactoryReset()
        {
            // A private runner, because restore and factory reset replace the whole configuration.
            // The Single checks on backup, restore and reset events also rely on a log with no
            // earlier entries.
            using (ServiceRunner runner = new ServiceRunner())
            {
                runner.Start();
                using (Client c = runner.Connect())
                {
                    ISrvWCF srv = c.Srv;
                    QUANOMEXSystem sys = AddSystem(srv, "Backed", out Panel panel);
                    Zone zone = new Zone { RefSystem = sys.Id, ZoneNumber = 1, Description = "Z" };
                    srv.WInsertZone(zone, out zone.Id, Admin);
                    Device dev = new Device { RefPanel = panel.Id, RefZone = zone.Id, Loop = 1, Address = 9, Description = "D9", CameraURL = "" };
                    srv.WInsertDevice(dev, out dev.Id, Admin);
                    byte[] image = { 1, 2, 3, 4 };
                    PutFile(srv, "Maps\\floor.png", image);
                    MapLocal map = new MapLocal { MapName = "Floor", MapImage = "floor.png", Scale = 100 };
                    srv.WInsertMapLocal(map, out map.Id, Admin);
                    MapIcon icon = new MapIcon { MapIconName = "D9", RefMap = map.Id, RefTo = dev.Id, TypeRef = MapTypeRef.Device };
                    srv.WInsertMapIcon(icon, out icon.Id, Admin);
                    User user = new User { Name = "kept", Password = "", Observations = "", Active = true };
                    srv.WInsertUser(user, out user.Id, Admin);
                    srv.WSetVariable("Kept", "1", Admin);

                    Assert.Equal(CommunicationResult.Ok, srv.WBackupSystem(out string sBackup, out int nRet, Admin));
                    Assert.Equal(0, nRet);
                    Assert.EndsWith(".bak", sBackup);
                    // The returned path may use backslashes, so they are turned into slashes
                    // before taking the file name.
                    string sName = Path.GetFileName(sBackup.Replace('\\', '/'));
                    Assert.True(File.Exists(Path.Combine(runner.Dir, "Backup", sName)));
                    Assert.Single(ServiceRunner.Events(srv, "SrvCore_BackupCompleted"));
                    byte[] backup = GetFile(runner, c, "Backup\\" + sName);

                    // Changes after the backup.
                    sys.Description = "Changed";
                    srv.WUpdateSystem(sys, Admin);
                    srv.WDeleteMapLocal(map, Admin);
                    srv.WDeleteDevice(dev, Admin);
                    srv.WDeleteUser(user, Admin);
                    srv.WInsertUser(new User { Name = "extra", Password = "", Observations = "" }, out long nExtra, Admin);
                    srv.WDeleteVariable("Kept", Admin);
                    Assert.False(File.Exists(Path.Combine(runner.Dir, "Maps", "floor.png")));

                    // A name outside the backup folder is refused and changes nothing.
                    Assert.Equal(CommunicationResult.Ok, srv.WRestoreSystem("../FMConfigDB.dat", out nRet, Admin));
                    Assert.Equal(-130, nRet);
                    Assert.True(File.Exists(Path.Combine(runner.Dir, "FMConfigDB.dat")));
                    srv.WQueryUser("Name='extra'", out List<User> users);
                    Assert.Single(users);

                    // The backup is uploaded under a new name into Backup and restored by bare
                    // file name.
                    PutFile(srv, "Backup\\upload.bak", backup);
                    Assert.Equal(CommunicationResult.Ok, srv.WRestoreSystem("upload.bak", out nRet, Admin));
                    Assert.Equal(0, nRet);
                    srv.WQuerySystem("", out List<QUANOMEXSystem> systems);
                    Assert.Equal("Backed", Assert.Single(systems).Description);
                    srv.WQueryDevice("", out List<Device> devices);
                    // The device deleted after the backup is back with its old Id, and so are the
                    // map, its icon and the image file.
                    Assert.Equal(new[] { dev }, devices);
                    srv.WQueryMapLocal("", out List<MapLocal> maps);
                    Assert.Equal(new[] { map }, maps);
                    srv.WQueryMapIcon("", out List<MapIcon> icons);
                    Assert.Equal(dev.Id, Assert.Single(icons).RefTo);
                    Assert.Equal(image, File.ReadAllBytes(Path.Combine(runner.Dir, "Maps", "floor.png")));
                    // Id=Id matches every row, so the query lists all users in Id order.
                    srv.WQueryUser("Id=Id ORDER BY Id", out users);
                    Assert.Equal(new[] { "admin", "kept" }, users.Select(u => u.Name));
                    srv.WGetVariable("Kept", out string sValue, Admin);
                    Assert.Equal("1", sValue);
                    Assert.Single(ServiceRunner.Events(srv, "SrvCore_RestoreCompleted"));
                    Assert.Empty(ServiceRunner.Events(srv, "SrvCore_ServiceStarted"));
                    // The uploaded backup file is removed once it has been restored.
                    Assert.False(File.Exists(Path.Combine(runner.Dir, "Backup", "upload.bak")));

                    // A backup holding more panels than the licence allows is refused.
                    Panel panel2 = new Panel { RefSystem = sys.Id, PanelNumber = 2, Description = "second" };
                    srv.WInsertPanel(panel2, out panel2.Id, Admin);
                    srv.WBackupSystem(out sBackup, out nRet, Admin);
                    // The second backup is taken while two panels exist, then panel2 is deleted
                    // before restoring it.
                    PutFile(srv, "Backup\\two.bak", GetFile(runner, c, sBackup));
                    srv.WDeletePanel(panel2, Admin);
                    srv.WRestoreSystem("two.bak", out nRet, Admin);
                    // nRet -202 refuses the restore, and the single panel left shows nothing was
                    // restored.
                    Assert.Equal(-202, nRet);
                    srv.WQueryPanel("", out List<Panel> panels);
                    Assert.Single(panels);

                    Assert.Equal(CommunicationResult.Ok, srv.WFactoryResetSystem(Admin));
                    srv.WQuerySystem("", out systems);
                    srv.WQueryPanel("", out panels);
                    srv.WQueryZone("", out List<Zone> zones);
                    srv.WQueryDevice("", out devices);
                    srv.WQueryMapLocal("", out maps);
                    srv.WQueryMapIcon("", out icons);
                    Assert.Empty(systems);
                    Assert.Empty(panels);
                    Assert.Empty(zones);
                    Assert.Empty(devices);
                    Assert.Empty(maps);
                    Assert.Empty(icons);
                    // The reset also empties the Maps folder, and it keeps only the admin user.
                    Assert.Empty(Directory.GetFiles(Path.Combine(runner.Dir, "Maps")));
                    srv.WQueryUser("", out users);
                    Assert.Equal("admin", Assert.Single(users).Name);
                    srv.WGetVariable("Kept", out sValue, Admin);
                    Assert.Equal("", sValue);
                    Event evt = Assert.Single(ServiceRunner.Events(srv, "SrvCore_FactoryReset"));
                    Assert.Equal("SrvCore_FactoryResetDetails§ §SrvCore_ByUser§admin", evt.Details);
                    Assert.Empty(ServiceRunner.Events(srv, "SrvCore_RestoreCompleted"));
                }
            }
        }
    }
}
