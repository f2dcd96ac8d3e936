/*
 * Drives the service's panel jobs through ISrvWCF against PanelSim: fire and reset, connection
 * failures, the LED display, panel and device commands, loop scans, factory reset and real-time
 * analog values. The shared Fixture starts the service, waits for the panel worker, subscribes a
 * callback client and builds the configuration. Tests read results by polling the event log
 * through Count, the status calls through States and the pushed device infos through Infos.
 * Because the fixture is shared, tests take baseline counts, restore what they toggle and delete
 * the systems they add; the factory-reset test builds its own Fixture and leaves the shared one
 * intact.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Vallator.QUANOMEX.OWLSrv.WCF;
using Xunit;

namespace Vallator.QUANOMEX.OWLSrv.Tests
{
    /// <summary>
    /// Panel jobs over ISrvWCF. One service and one panel stand-in are shared by the class: system 1
    /// (a Gekko) with panel 1, an optical detector at loop 1 address 5 in zone 3 and a call point at
    /// loop 2 address 7 in zone 4 (wire loops 0 and 1).
    /// </summary>
    public class PanelJobTests : IClassFixture<PanelJobTests.Fixture>
    {
        /// <summary>
        /// Built once for the class; the constructor fills its fields in order and every test reads
        /// them.
        /// </summary>
        public sealed class Fixture : IDisposable
        {
            internal readonly ServiceRunner Runner = new ServiceRunner();
            internal PanelStandIn Sim;
            internal Client Client;
            internal QUANOMEXSystem Sys;
            internal Panel Panel;
            internal Zone Zone3, Zone4;
            internal Device Dev5, Dev7;

            public Fixture()
            {
                try
                {
                    Sim = new PanelStandIn("1 0 5 5 25 3 Hall\n1 1 7 7 10 4 Exit\n");
                    Runner.Start();
                    // Panels are loaded on the licence start; a system added earlier would race it.
                    ServiceRunner.WaitUntil(() => File.Exists(Path.Combine(Runner.Dir, "debug.log")) && Runner.ReadLog().Contains("SrvPanel.WorkThread: - started."), 60, "panel service start");
                    Client = Runner.Connect();
                    // Subscribing makes the service push new events and device infos to this
                    // client, filling Client.NewEvents and Client.DeviceInfos.
                    Client.Srv.WSubscribeCallBacks(Guid.NewGuid().ToString());
                    // The system, panel, zones and devices are all inserted before WReloadSystem,
                    // so the reload loads them together.
                    Sys = AddSystem(Client.Srv, 1, Sim.Port, 0, 0);
                    Panel = AddPanel(Client.Srv, Sys.Id, PanelStatus.Normal);
                    Zone3 = AddZone(3);
                    Zone4 = AddZone(4);
                    Dev5 = AddDevice(1, 5, DeviceType.OpticalDetector, Zone3.Id);
                    Dev7 = AddDevice(2, 7, DeviceType.CallPoint, Zone4.Id);
                    Client.Srv.WReloadSystem(Sys);
                    // Allows up to 90 seconds for the first successful poll to report the panel
                    // Normal.
                    ServiceRunner.WaitUntil(() => { Client.Srv.WGetPanelStatus(Panel.Id, out Panel p); return p.Status == PanelStatus.Normal; }, 90, "panel connection");
                }
                catch
                {
                    // A throwing constructor leaves nothing for xUnit to dispose, so whatever was
                    // started is stopped before rethrowing.
                    Dispose();
                    throw;
                }
            }

            private Zone AddZone(int nNumber)
            {
                Zone zone = new Zone { RefSystem = Sys.Id, ZoneNumber = nNumber, Description = "Zone " + nNumber };
                // out zone.Id fills the new id into the object that is returned.
                Client.Srv.WInsertZone(zone, out zone.Id, new User());
                return zone;
            }

            private Device AddDevice(int nLoop, int nAddress, DeviceType type, long nZone)
            {
                // RefZone takes the zone's id, not its number.
                Device dev = new Device { RefPanel = Panel.Id, RefZone = nZone, Loop = nLoop, Address = nAddress, DevType = type, Description = "", CameraURL = "" };
                Client.Srv.WInsertDevice(dev, out dev.Id, new User());
                return dev;
            }

            public void Dispose()
            {
                Runner.Stop();
                try { Client?.Dispose(); } catch { }
                Sim?.Dispose();
                Runner.Dispose();
            }
        }

        private readonly Fixture F;
        private readonly ISrvWCF Srv;
        /// <summary>
        /// One default User, passed to every call that needs one.
        /// </summary>
        private readonly User U = new User();

        public PanelJobTests(Fixture fixture)
        {
            F = fixture;
            Srv = fixture.Client.Srv;
        }

        internal static QUANOMEXSystem AddSystem(ISrvWCF srv, int nNumber, int nPort, int nTimeOut, int nRetries)
        {
            QUANOMEXSystem sys = new QUANOMEXSystem { SystemNumber = nNumber, CommType = SystemComType.TCP, IPAddress = "127.0.0.1", Port = nPort, SerialCommsParam = "", CommTimeOut = nTimeOut, CommRetries = nRetries, Description = "System " + nNumber };
            srv.WInsertSystem(sys, out sys.Id, new User());
            return sys;
        }

        internal static Panel AddPanel(ISrvWCF srv, long nSystem, PanelStatus status)
        {
            Panel panel = new Panel { RefSystem = nSystem, PanelNumber = 1, PanType = PanelType.Gekko, Description = "Panel of " + nSystem, Status = status };
            srv.WInsertPanel(panel, out panel.Id, new User());
            return panel;
        }

        private int Count(string sFilter)
        {
            // Only events of the current year and month are searched; a null list counts as 0.
            Srv.WQueryEvent(DateTime.Now.Year, DateTime.Now.Month, sFilter, out List<Event> list);
            return list == null ? 0 : list.Count;
        }

        private static void Wait(Func<bool> cond, string sWhat, int nSeconds = 60)
        {
            ServiceRunner.WaitUntil(cond, nSeconds, sWhat);
        }

        /// <summary>Polls until the text equals the expected one; on timeout shows the last one.</summary>
        private static void WaitEqual(string sExpected, Func<string> fn, int nSeconds = 60)
        {
            string sLast = null;
            try
            {
                // sLast keeps the latest value, so on timeout Assert.Equal reports expected
                // against actual instead of a bare timeout.
                ServiceRunner.WaitUntil(() => (sLast = fn()) == sExpected, nSeconds, sExpected);
            }
            catch (TimeoutException)
            {
                Assert.Equal(sExpected, sLast);
            }
        }

        private List<DeviceExt> Infos()
        {
            // DeviceInfos and DeviceInfoParams are parallel lists. An entry flagged in
            // DeviceInfoParams becomes a marker with AnalogValue -1, which the tests read as the
            // end of a scan.
            lock (F.Client.DeviceInfos)
                return F.Client.DeviceInfos.Select((d, i) => F.Client.DeviceInfoParams[i] ? new DeviceExt { AnalogValue = -1 } : d).ToList();
        }

        private void ClearInfos()
        {
            lock (F.Client.DeviceInfos)
            {
                // Both lists are cleared together under one lock, so their indexes stay aligned.
                F.Client.DeviceInfos.Clear();
                F.Client.DeviceInfoParams.Clear();
            }
        }

        /// <summary>Panel, zone 3 and device 5 as every status call reports them.</summary>
        private string States()
        {
            Srv.WGetPanelStatus(F.Panel.Id, out Panel panel);
            Srv.WGetPanelsStatus(out List<Panel> panels);
            Srv.WGetZoneStatus(F.Zone3.Id, out Zone zone);
            Srv.WGetZonesStatus(out List<Zone> zones);
            Srv.WGetDeviceStatus(F.Dev5.Id, out DeviceExt dev);
            Srv.WGetDevicesStatus(F.Panel.Id, 0, out List<DeviceExt> devsOfPanel);
            Srv.WGetDevicesStatus(0, F.Zone3.Id, out List<DeviceExt> devsOfZone);
            Srv.WGetAllStatus(out IWGetAllStatusParam all);
            // Eleven values in order: panel, panel in the list, zone 3, zone 3 in the list, zone 4
            // in the list, device 5, device 5 of the panel, zone 3's devices as address:status,
            // then panel, zone 3 and device 5 from WGetAllStatus.
            return string.Join(",", panel.Status, panels.Single(p => p.Id == F.Panel.Id).Status, zone.Status, zones.Single(z => z.Id == F.Zone3.Id).Status,
                zones.Single(z => z.Id == F.Zone4.Id).Status, dev.Device.Status, devsOfPanel.Single(d => d.Device.Id == F.Dev5.Id).Device.Status,
                string.Join("+", devsOfZone.Select(d => d.Device.Address + ":" + d.Device.Status)), all.ListPanels.Single(p => p.Id == F.Panel.Id).Status,
                all.ListZones.Single(z => z.Id == F.Zone3.Id).Status, all.ListDevices.Single(d => d.Device.Id == F.Dev5.Id).Device.Status);
        }

        private string ActiveFire()
        {
            Srv.WGetActiveEvents(true, true, out List<Event> list);
            // Names of the active device, zone and panel fire events tied to the fixture's ids,
            // sorted and comma-joined; the result is empty when none is active.
            return string.Join(",", list.Where(e => (e.Details == "SrvPanel_DeviceFire" && e.RefDevice == F.Dev5.Id) || (e.Details == "SrvPanel_ZoneFire" && e.RefZone == F.Zone3.Id)
                || (e.Details == "SrvPanel_PanelFire" && e.RefPanel == F.Panel.Id)).Select(e => e.Details).OrderBy(s => s));
        }

        [Fact]
        public void FireOnDeviceIsLoggedPushedAndShownThenResetReturnsAllToNormal()
        {
            // Connecting the fixture has already logged a comm start for this panel.
            Assert.True(Count("Details='SrvPanel_CommStartDetails' AND RefPanel=" + F.Panel.Id) > 0);
            string sDevFire = "Details='SrvPanel_DeviceFire' AND RefDevice=" + F.Dev5.Id, sZoneFire = "Details='SrvPanel_ZoneFire' AND RefZone=" + F.Zone3.Id;
            string sPanelFire = "Details='SrvPanel_PanelFire' AND RefPanel=" + F.Panel.Id, sReset = "Details='SrvPanel_SpecMessage_9' AND RefPanel=" + F.Panel.Id;
            string sPanelNormal = "Details='SrvPanel_PanelNormal' AND RefPanel=" + F.Panel.Id;
            // Baselines, because the shared fixture may already hold such events from earlier
            // tests.
            int nDevFire = Count(sDevFire), nZoneFire = Count(sZoneFire), nPanelFire = Count(sPanelFire), nReset = Count(sReset), nPanelNormal = Count(sPanelNormal);
            // Set one second back so that a pushed event stamped just before this line still
            // counts.
            DateTime dtStart = DateTime.Now.AddSeconds(-1);

            F.Sim.Send("fire 1 0 5");
            Wait(() => Count(sDevFire) > nDevFire && Count(sZoneFire) > nZoneFire && Count(sPanelFire) > nPanelFire, "fire events stored");
            Wait(() => { lock (F.Client.NewEvents) return F.Client.NewEvents.Any(e => e.Type == EventType.Alarm && e.Description == "SrvPanel_Fire" && e.DateTime >= dtStart); }, "fire event pushed");
            // Zone 3 and everything in it reports Fire; zone 4, the fifth value, stays Normal.
            WaitEqual("Fire,Fire,Fire,Fire,Normal,Fire,Fire,5:Fire,Fire,Fire,Fire", States);
            WaitEqual("SrvPanel_DeviceFire,SrvPanel_PanelFire,SrvPanel_ZoneFire", ActiveFire);

            Srv.WPanelCommand(F.Panel, PanelCmd.ResetPanel, U, out bool bOK);
            Assert.True(bOK);
            WaitEqual("Normal,Normal,Normal,Normal,Normal,Normal,Normal,5:Normal,Normal,Normal,Normal", States);
            Assert.Equal("", ActiveFire());
            Wait(() => Count(sReset) > nReset && Count(sPanelNormal) > nPanelNormal, "reset logged");
        }

        [Fact]
        public void SystemWhosePanelDoesNotAnswerReportsNoConnectionAndLogsTheFailure()
        {
            // One address accepts the connection but never replies; at the other nothing listens.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // The silent system gets a timeout of 500 and 1 retry, and the one on a free port gets
            // 0 and 0.
            QUANOMEXSystem sysSilent = AddSystem(Srv, 2, ((IPEndPoint)silent.LocalEndpoint).Port, 500, 1), sysNone = AddSystem(Srv, 3, ServiceRunner.FreePort(), 0, 0);
            Panel panSilent = AddPanel(Srv, sysSilent.Id, PanelStatus.Normal), panNone = AddPanel(Srv, sysNone.Id, PanelStatus.Normal);
            try
            {
                Srv.WReloadSystem(sysSilent);
                Srv.WReloadSystem(sysNone);
                // The silent panel logs a comm-fail description and the unreachable one an
                // unable-to-connect detail.
                Wait(() => Count("Description='SrvPanel_CommFailDesc' AND RefPanel=" + panSilent.Id) > 0
                    && Count("Details='SrvPanel_CommFailUnableToConnect' AND RefPanel=" + panNone.Id) > 0, "connection failures logged");
                // Both panels must show NoConnection, so must the unreachable one's LED status,
                // and there must be one active SrvPanel_PanelNoConn per panel, 2 in all.
                WaitEqual("NoConnection,NoConnection,NoConnection,2", () =>
                {
                    Srv.WGetPanelStatus(panSilent.Id, out Panel p1);
                    Srv.WGetPanelStatus(panNone.Id, out Panel p2);
                    Srv.WGetPanelLedDisplayStatus(panNone.Id, out PanelLedDisplayStatus led);
                    Srv.WGetActiveEvents(false, true, out List<Event> list);
                    return p1.Status + "," + p2.Status + "," + led.Status + "," + list.Count(e => e.Details == "SrvPanel_PanelNoConn" && (e.RefPanel == panSilent.Id || e.RefPanel == panNone.Id));
                });
            }
            finally
            {
                // Removed again so that the shared service keeps only the fixture system.
                Srv.WDeletePanel(panSilent, U);
                Srv.WDeletePanel(panNone, U);
                Srv.WDeleteSystem(sysSilent, U);
                Srv.WDeleteSystem(sysNone, U);
                silent.Stop();
            }
        }

        [Fact]
        public void LedDisplayStatusShowsTheStandInLcdTextAndLeds()
        {
            // LED display status is switched on only for this test and off again in finally.
            Srv.WPanelLedDisplayStatusEnabled(F.Panel.Id, true);
            try
            {
                F.Sim.Send("lcd 1 1 Smoke in hall");
                // Toggling the auxiliary relay sets LedDisableAuxiliary, the last of the expected
                // values.
                Srv.WPanelCommand(F.Panel, PanelCmd.AuxRelayToggle, U, out bool bOK);
                Assert.True(bOK);
                // Status, then the two LCD lines with their padding trimmed, then three LEDs; a
                // null line counts as empty.
                WaitEqual("Normal|System 1 Normal|Smoke in hall|1|0|1", () =>
                {
                    Srv.WGetPanelLedDisplayStatus(F.Panel.Id, out PanelLedDisplayStatus st);
                    return string.Join("|", st.Status, new string(st.LCDText[0] ?? new char[0]).TrimEnd(), new string(st.LCDText[1] ?? new char[0]).TrimEnd(),
                        st.LedSystemOn, st.LedFireQueue, st.LedDisableAuxiliary);
                });
            }
            finally
            {
                // A second toggle puts the relay back for later tests.
                Srv.WPanelCommand(F.Panel, PanelCmd.AuxRelayToggle, U, out bool bOK);
                Srv.WPanelLedDisplayStatusEnabled(F.Panel.Id, false);
            }
        }

        [Fact]
        public void PanelCommandsReturnTrueWhenAcknowledgedAndFalseWhenNot()
        {
            // Toggle commands appear twice, so each ends where it began and the shared panel stays
            // Normal.
            PanelCmd[] aPanel = { PanelCmd.SilenceBuzzer, PanelCmd.EvacuateEN54Toggle, PanelCmd.SilenceAlarmsEN54, PanelCmd.SetAlert, PanelCmd.ClearAlert,
                PanelCmd.CycleFireSignals, PanelCmd.CycleFaultSignals, PanelCmd.CycleTestSignals, PanelCmd.CycleDisbaledSignals, PanelCmd.AuxRelayToggle,
                PanelCmd.AuxRelayToggle, PanelCmd.SoundersToggle, PanelCmd.SoundersToggle, PanelCmd.SelectedDetectorsToggle, PanelCmd.SelectedDetectorsToggle,
                PanelCmd.DelayActiveToggle, PanelCmd.DelayActiveToggle, PanelCmd.KeyUp, PanelCmd.KeyDown, PanelCmd.KeyLeft, PanelCmd.KeyRight,
                PanelCmd.KeyBackSpace, PanelCmd.KeyEnter, PanelCmd.KeyEscape };
            PanelCmd[] aAll = { PanelCmd.AllPanelsSetAlert, PanelCmd.AllPanelsClearAlert, PanelCmd.AllPanelsEvacuate, PanelCmd.AllPanelsSilence, PanelCmd.AllPanelsReset };
            foreach (PanelCmd cmd in aPanel.Concat(aAll))
            {
                // All-panel commands take an empty Panel; the others go to the fixture panel.
                Srv.WPanelCommand(aAll.Contains(cmd) ? new Panel() : F.Panel, cmd, U, out bool bOK);
                Assert.True(bOK, cmd.ToString());
            }
            WaitEqual("Normal", () => { Srv.WGetPanelStatus(F.Panel.Id, out Panel p); return p.Status.ToString(); });

            // A system number the stand-in does not serve, on the same link: its only panel is
            // disabled in software, so it is never polled, but a command to it goes on the wire.
            QUANOMEXSystem sysUnknown = AddSystem(Srv, 9, F.Sim.Port, 0, 1);
            Panel panUnknown = AddPanel(Srv, sysUnknown.Id, PanelStatus.SoftDisabled);
            try
            {
                Srv.WReloadSystem(sysUnknown);
                // No answer comes for system 9, so the call reports false.
                Srv.WPanelCommand(panUnknown, PanelCmd.SilenceBuzzer, U, out bool bUnanswered);
                Assert.False(bUnanswered);
            }
            finally
            {
                Srv.WDeletePanel(panUnknown, U);
                Srv.WDeleteSystem(sysUnknown, U);
            }
        }

        [Fact]
        public void DeviceEnableIsolatesAndRestoresWhileDeviceCommandAndZoneEnableAnswerFalse()
        {
            // Device 7's status, followed by the ids of all disabled devices.
            Func<string> state = () =>
            {
                Srv.WGetDeviceStatus(F.Dev7.Id, out DeviceExt dev);
                Srv.WGetDisabledDevices(out List<Device> list);
                return dev.Device.Status + "|" + string.Join(",", list.Select(d => d.Id));
            };
            Srv.WDeviceEnable(F.Dev7, false, U, out bool bOff);
            Assert.True(bOff);
            // Isolated, with device 7 as the only disabled device.
            WaitEqual("Isolated|" + F.Dev7.Id, state);
            Wait(() => Count("Details='SrvPanel_DeviceDisabled' AND RefDevice=" + F.Dev7.Id) > 0, "isolation logged");
            Srv.WDeviceEnable(F.Dev7, true, U, out bool bOn);
            Assert.True(bOn);
            // The list is empty again after the re-enable.
            WaitEqual("Normal|", state);

            Srv.WDeviceCommand(F.Dev5, DeviceCmd.Activate, U, out bool bCommand);
            Srv.WZoneEnable(F.Zone3, false, U, out bool bZone);
            // Both calls complete but report false.
            Assert.False(bCommand);
            Assert.False(bZone);
        }

        [Fact]
        public void PanelScanReportsEveryAddressOfALoopAndStopEndsARunningScan()
        {
            // Drops infos from earlier tests, so the end marker and the count belong to this scan.
            ClearInfos();
            Srv.WPanelScanStart(F.Panel, 1, U, out bool bOK);
            Assert.True(bOK);
            // Allows up to 240 seconds for the whole loop; the -1 marker comes last.
            Wait(() => Infos().Any(d => d.AnalogValue == -1), "scan end", 240);
            List<DeviceExt> list = Infos();
            Assert.Equal(-1, list.Last().AnalogValue);
            list.RemoveAt(list.Count - 1);
            // One info per address from 1 to 125, in any order.
            Assert.Equal(Enumerable.Range(1, 125), list.Select(d => d.Device.Address).OrderBy(n => n));
            Assert.All(list, d => Assert.Equal(1 + "/" + F.Panel.Id, d.Device.Loop + "/" + d.Device.RefPanel));
            DeviceExt dev5 = list.Single(d => d.Device.Address == 5);
            Assert.Equal("OpticalDetector,Normal,25", dev5.Device.DevType + "," + dev5.Device.Status + "," + dev5.AnalogValue);
            // Address 6 has no device on this loop and comes back NotFitted.
            Assert.Equal(DeviceType.NotFitted, list.Single(d => d.Device.Address == 6).Device.DevType);

            ClearInfos();
            Srv.WPanelScanStart(F.Panel, 1, U, out bOK);
            Assert.True(bOK);
            // Three infos show that the second scan is running.
            Wait(() => Infos().Count >= 3, "scan running");
            Srv.WPanelScanStart(F.Panel, 2, U, out bool bSecond);
            // A second scan on the same panel is refused while one runs.
            Assert.False(bSecond);
            Srv.WPanelScanStop(F.Panel, U);
            Wait(() => Infos().Any(d => d.AnalogValue == -1), "stopped scan end");
            int nCount = Infos().Count;
            Thread.Sleep(1500);
            Assert.Equal(nCount, Infos().Count);
            // A stable count well below the 126 entries of a full scan (125 addresses plus the
            // marker) shows that the stop ended the scan.
            Assert.True(nCount < 60, nCount.ToString());
        }

        [Fact]
        public void FactoryResetDuringAScanEndsItAndEmptiesTheConfiguration()
        {
            using (Fixture f = new Fixture())
            {
                f.Client.Srv.WPanelScanStart(f.Panel, 1, U, out bool bOK);
                Assert.True(bOK);
                ServiceRunner.WaitUntil(() => { lock (f.Client.DeviceInfos) return f.Client.DeviceInfos.Count >= 3; }, 60, "scan running");
                // The reset is issued while the scan runs and must still return Ok.
                Assert.Equal(CommunicationResult.Ok, f.Client.Srv.WFactoryResetSystem(U));
                f.Client.Srv.WQuerySystem("", out List<QUANOMEXSystem> list);
                Assert.Empty(list);
            }
        }

        [Fact]
        public void DeviceRealTimeInfoSendsTheAnalogValueUntilStopped()
        {
            ClearInfos();
            Srv.WDeviceRealTimeInfo(F.Dev5, true, U, out bool bOn);
            Assert.True(bOn);
            bool bOff = false;
            try
            {
                Wait(() => Infos().Count(d => d.Device.Id == F.Dev5.Id && d.AnalogValue == 25) >= 2, "analog values");
                F.Sim.Send("av 1 0 5 160");
                Wait(() => Infos().Any(d => d.Device.Id == F.Dev5.Id && d.AnalogValue == 160), "changed analog value");
            }
            finally
            {
                Srv.WDeviceRealTimeInfo(F.Dev5, false, U, out bOff);
                // Restores 25 in finally, so later tests still see the fixture's value.
                F.Sim.Send("av 1 0 5 25");
            }
            Assert.True(bOff);
            // Half a second for values already under way; after that the count must stay
            // unchanged.
            Thread.Sleep(500);
            int nCount = Infos().Count;
            Thread.Sleep(1500);
            Assert.Equal(nCount, Infos().Count);

            // A start from another client while the last stop still waits for the thread to end.
            Srv.WDeviceRealTimeInfo(F.Dev5, true, U, out bOn);
            Wait(() => Infos().Count > nCount, "values again");
            using (Client c2 = F.Runner.Connect())
            {
                // The stop runs on a task, so it can still be in progress when c2 starts.
                var stop = System.Threading.Tasks.Task.Run(() => { Srv.WDeviceRealTimeInfo(F.Dev5, false, U, out bool b); return b; });
                // A short delay so that the stop reaches the service before the second start.
                Thread.Sleep(50);
                Assert.Equal(CommunicationResult.Ok, c2.Srv.WDeviceRealTimeInfo(F.Dev5, true, U, out bOn));
                // Both the stop and the new start must report true.
                Assert.True(bOn && stop.Result);
                nCount = Infos().Count;
                Wait(() => Infos().Count > nCount, "values after the second start");
                // Stopped through the second client, after which the count must stay still.
                c2.Srv.WDeviceRealTimeInfo(F.Dev5, false, U, out bOff);
            }
            Thread.Sleep(500);
            nCount = Infos().Count;
            Thread.Sleep(1500);
            Assert.Equal(nCount, Infos().Count);
        }
    }
}
