using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Vallator.QUANOMEX.OWLSrv.Properties;
using Vallator.QUANOMEX.OWLSrv.WCF;
using Vallator.QUANOMEX.Utils;
using Xunit;

namespace Vallator.QUANOMEX.OWLSrv.Tests
{
    /// <summary>
    /// A helper program started by a test: its output lines are kept, it is killed on Dispose.
    /// Its own threads read the output, so no thread-pool thread waits on the pipes.
    /// </summary>
    internal class Proc : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Filled by two reader threads at once, so every access locks it.
        /// </summary>
        private readonly List<string> _listLines = new List<string>();

        public Proc(string sFile, string sArgs)
        {
            // Standard output and error are read below, so the start info must redirect them.
            _process = Process.Start(ServiceRunner.StartInfo(sFile, sArgs, Path.GetTempPath()));
            // One reader thread per stream; draining both keeps the child from blocking on a full
            // pipe.
            foreach (StreamReader sr in new[] { _process.StandardOutput, _process.StandardError })
            {
                Thread th = new Thread(() =>
                {
                    string sLine;
                    while ((sLine = sr.ReadLine()) != null)
                        lock (_listLines)
                            _listLines.Add(sLine);
                });
                // Background, so a reader still blocked in ReadLine does not keep the test process
                // alive; ReadLine returns null once the stream ends, which ends the thread.
                th.IsBackground = true;
                th.Start();
            }
        }

        public List<string> Lines
        {
            // A copy, so callers can index and search it while the readers keep adding.
            get { lock (_listLines) return new List<string>(_listLines); }
        }

        public void Send(string sLine)
        {
            // Flushed at once, so the child sees the line without waiting for a buffer to fill.
            _process.StandardInput.WriteLine(sLine);
            _process.StandardInput.Flush();
        }

        public static void WaitPort(int nPort)
        {
            ServiceRunner.WaitUntil(() =>
            {
                try
                {
                    using (TcpClient c = new TcpClient("127.0.0.1", nPort))
                        return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, 60, "port " + nPort);
        }

        public void Dispose()
        {
            // InvalidOperationException from HasExited or Kill is ignored, since there is then no
            // running process to stop.
            try
            {
                if (!_process.HasExited)
                {
                    // Waits up to 10 seconds after the kill so the port and files are released
                    // before the next test.
                    _process.Kill();
                    _process.WaitForExit(10000);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// The running service with its outbound ends: aiosmtpd (a real SMTP server), the Clickatell
    /// stand-in (its address set in SMSClickatellURL) and the panel stand-in.
    /// </summary>
    public class OutboundFixture : IDisposable
    {
        public const string ApiKey = "clickatell-key";
        public readonly ServiceRunner Srv = new ServiceRunner();
        public readonly int SmtpPort = ServiceRunner.FreePort();
        public readonly int SmsPort = ServiceRunner.FreePort();
        internal readonly Proc Smtp;
        internal readonly Proc Sms;
        internal readonly PanelRig Panel;

        public OutboundFixture()
        {
            try
            {
                // -u keeps Python's output unbuffered, so each printed mail line reaches Proc as
                // it is written; -n keeps aiosmtpd from changing user and -l sets its listen
                // address.
                Smtp = new Proc("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:" + SmtpPort);
                Sms = new Proc("mono", Path.Combine(ServiceRunner.BuildDir, "ClickatellStandIn.exe") + " " + SmsPort + " " + ApiKey);
                Panel = new PanelRig();
                Srv.Start();
                Proc.WaitPort(SmtpPort);
                ServiceRunner.WaitUntil(() => Sms.Lines.Contains("listening " + SmsPort), 60, "Clickatell stand-in");
                using (Client c = Srv.Connect())
                    c.Srv.WSetVariable("SMSClickatellURL", "http://127.0.0.1:" + SmsPort + "/messages/http/send", new User());
            }
            catch
            {
                // A throwing constructor leaves no object for anyone to dispose, so the processes
                // started so far are stopped here before rethrowing.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            Srv.Dispose();
            // Null-conditional because a failed constructor may have stopped before these were
            // created.
            Smtp?.Dispose();
            Sms?.Dispose();
            Panel?.Dispose();
        }

        internal List<string> SmsTo(string sTo)
        {
            // A line starting "sms to=111 " and holding " content=Fire" gives "Fire"; 9 is the
            // length of " content=", and the space after the number keeps "111" from matching
            // "1112".
            return Sms.Lines.Where(l => l.StartsWith("sms to=" + sTo + " ")).Select(l => l.Substring(l.IndexOf(" content=") + 9)).ToList();
        }

        /// <summary>The messages to sTo that aiosmtpd printed, one text each.</summary>
        internal List<string> MailsTo(string sTo)
        {
            // The lines are joined back into one text and split at aiosmtpd's separator, so each
            // piece is one message with its headers; only pieces with a line starting "To: " and
            // the address are kept.
            return string.Join("\n", Smtp.Lines).Split(new[] { "---------- MESSAGE FOLLOWS ----------" }, StringSplitOptions.None).Where(m => m.Contains("\nTo: " + sTo)).ToList();
        }
    }

    public class OutboundTests : IClassFixture<OutboundFixture>
    {
        private readonly OutboundFixture _fx;

        public OutboundTests(OutboundFixture fx)
        {
            _fx = fx;
        }

        [Fact]
        public void SendEmailDeliversAndReportsMissingServer()
        {
            SmtpProperties smtp = new SmtpProperties { Address = "127.0.0.1", Port = _fx.SmtpPort, User = "monitor@example.com", Password = Crypto.EncryptingString("secret"), Autentication = true, FromName = "Monitor" };
            using (Client c = _fx.Srv.Connect())
            {
                // bOK reports whether the send worked, and sError gives the reason on failure,
                // which becomes the assert message.
                c.Srv.WSendEmail(smtp, "operator@example.com", "Test subject", "Test body", out string sError, out bool bOK);
                Assert.True(bOK, sError);
                // Polled, because the SMTP server prints the message some time after the send
                // returns.
                ServiceRunner.WaitUntil(() => _fx.MailsTo("operator@example.com").Any(m => m.Contains("\nTest body")), 60, "mail at the SMTP server");
                string sMail = _fx.MailsTo("operator@example.com").Single();
                Assert.Contains("\nSubject: Test subject", sMail);
                Assert.Contains("\nFrom: \"Monitor\" <monitor@example.com>", sMail);

                // Without a user name the sender is the From address.
                SmtpProperties smtpNoUser = new SmtpProperties { Address = "127.0.0.1", Port = _fx.SmtpPort, User = "", From = "desk@example.com", FromName = "Desk" };
                c.Srv.WSendEmail(smtpNoUser, "desk@example.com", "No user", "No user body", out sError, out bOK);
                Assert.True(bOK, sError);
                ServiceRunner.WaitUntil(() => _fx.MailsTo("desk@example.com").Any(m => m.Contains("\nFrom: \"Desk\" <desk@example.com>")), 60, "mail without a user");

                // A fresh free port has no server behind it, so the same settings now fail to
                // connect.
                smtp.Port = ServiceRunner.FreePort();
                c.Srv.WSendEmail(smtp, "operator@example.com", "Lost", "Lost body", out sError, out bOK);
                Assert.False(bOK);
                Assert.NotEqual("", sError);
            }
        }

        [Fact]
        public void SendSMSWithKnownKeyAndReportsWrongKey()
        {
            using (Client c = _fx.Srv.Connect())
            {
                c.Srv.WSendSMS(0, Crypto.EncryptingString(OutboundFixture.ApiKey), "34600111222", "Fire in zone 3", out string sError, out bool bOK);
                Assert.True(bOK, sError);
                ServiceRunner.WaitUntil(() => _fx.SmsTo("34600111222").Contains("Fire in zone 3"), 30, "SMS at the gateway");

                c.Srv.WSendSMS(0, Crypto.EncryptingString("wrong"), "34600111222", "Not sent", out sError, out bOK);
                Assert.False(bOK);
                Assert.Equal("Invalid or missing API key", sError);
                // Still one SMS to the number, so the wrong-key send added none.
                Assert.Single(_fx.SmsTo("34600111222"));
            }
        }

        [Fact]
        public void AlarmInRuleScopeSendsOneMailAndOneSMSPerEvent()
        {
            using (Client c = _fx.Srv.Connect())
            {
                ISrvWCF srv = c.Srv;
                // Service-wide SMTP and SMS settings used by notifications; secrets are stored
                // through Crypto.EncryptingString.
                foreach (string[] a in new[] { new[] { "SMTPServerAddress", "127.0.0.1" }, new[] { "SMTPServerPort", _fx.SmtpPort.ToString() }, new[] { "SMTPUser", "monitor@example.com" },
                    new[] { "SMTPPassword", Crypto.EncryptingString("secret") }, new[] { "SMSClickatellAPIKey", Crypto.EncryptingString(OutboundFixture.ApiKey) } })
                    srv.WSetVariable(a[0], a[1], new User());
                // Configure must come before Start, since Start reloads the system that Configure
                // inserted.
                _fx.Panel.Configure(srv);
                // Rule A covers the whole panel, Rule B is the same but disabled, and Rule C
                // covers only DeviceIds[1], the Hall device at address 6.
                Rule(srv, new Notification { Description = "Rule A", Alarm = true, RefPanel = _fx.Panel.PanelId }, "a@example.com", "111");
                Rule(srv, new Notification { Description = "Rule B", Alarm = true, RefPanel = _fx.Panel.PanelId, Disabled = true }, "b@example.com", "222");
                Rule(srv, new Notification { Description = "Rule C", Alarm = true, RefDevice = _fx.Panel.DeviceIds[1] }, "c@example.com", "333");
                _fx.Panel.Start(srv);

                // A fire at address 5 (Kitchen, zone 3) falls only under Rule A.
                _fx.Panel.Send("fire 1 0 5");
                ServiceRunner.WaitUntil(() => _fx.MailsTo("a@example.com").Count > 0, 120, "notification mail");
                // One mail whose subject carries the count 2, while SMS go out one per event,
                // device fire and panel fire, which makes 2.
                Assert.Contains("\nSubject: Fire Monitor - Rule A 2 " + Resources.SrvGen_NewAlarms, _fx.MailsTo("a@example.com").Single());
                ServiceRunner.WaitUntil(() => _fx.SmsTo("111").Count == 2, 30, "notification SMS");
                // The start shared by both SMS texts: rule, alarm kind, system and panel. The
                // device SMS adds zone, device and the device fire text, and the panel SMS adds
                // only the panel fire text.
                string sPrefix = "Fire Monitor - Rule A  - " + Resources.SrvGen_Alarm.ToUpper() + " - " + Resources.SrvGen_System + ": Sys A, " + Resources.SrvGen_Panel + ": Panel A, ";
                Assert.Contains(sPrefix + Resources.SrvGen_Zone + ": Zone 3, " + Resources.SrvGen_Device + ": 1:01:005 Kitchen, " + Resources.ResourceManager.GetString("SrvPanel_DeviceFire", Resources.Culture), _fx.SmsTo("111"));
                Assert.Contains(sPrefix + Resources.ResourceManager.GetString("SrvPanel_PanelFire", Resources.Culture), _fx.SmsTo("111"));

                // With the server address emptied, the next mail fails with SrvCore_SMTPNoAddress
                // as the failure event's details, while SMS still go out.
                srv.WSetVariable("SMTPServerAddress", "", new User());
                // Address 7 is the Store device, which is in no zone.
                _fx.Panel.Send("fire 1 0 7");
                ServiceRunner.WaitUntil(() => ServiceRunner.Events(srv, "SrvCore_SMTPSendFailed").Count > 0, 120, "SMTP failure event");
                Assert.Equal("SrvCore_SMTPNoAddress", ServiceRunner.Events(srv, "SrvCore_SMTPSendFailed").Single().Details);
                ServiceRunner.WaitUntil(() => _fx.SmsTo("111").Count == 3, 30, "second notification SMS");
                Assert.Single(_fx.MailsTo("a@example.com"));
                // The disabled rule B, and rule C whose Hall device had no fire, sent nothing.
                Assert.Empty(_fx.MailsTo("b@example.com").Concat(_fx.MailsTo("c@example.com")).Concat(_fx.SmsTo("222")).Concat(_fx.SmsTo("333")));
            }
        }

        private static void Rule(ISrvWCF srv, Notification rule, string sMail, string sPhone)
        {
            // The new rule's id from WInsertNotification links both targets to it.
            srv.WInsertNotification(rule, out long nId, new User());
            srv.WInsertNotificationTarget(new NotificationTarget { RefNotification = nId, Type = TargetType.Email, Address = sMail }, out long nTmp, new User());
            srv.WInsertNotificationTarget(new NotificationTarget { RefNotification = nId, Type = TargetType.SMS, Address = sPhone }, out nTmp, new User());
        }
    }

    public class MQTTServiceTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own service, broker and panel; they are built here and in the
        /// constructor and dropped in Dispose.
        /// </summary>
        private readonly ServiceRunner _srv = new ServiceRunner(bMQTT: true);
        private readonly Broker _broker;
        private readonly PanelRig _panel;
        private readonly MQTTClient _sub = new MQTTClient();
        /// <summary>
        /// The last payload per topic, filled from the subscriber's message thread.
        /// </summary>
        private readonly Dictionary<string, string> _dicLast = new Dictionary<string, string>();

        public MQTTServiceTests()
        {
            try
            {
                // A broker that admits only monitor/secret, so both the subscriber and the service
                // must log in.
                _broker = new Broker("monitor", "secret");
                _panel = new PanelRig();
            }
            catch
            {
                // Stops what was started before the failure, since xUnit does not dispose an
                // instance whose constructor threw.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // The subscriber is stopped before the broker, so it is no longer connected when the
            // broker process is killed.
            _sub.Stop();
            _srv.Dispose();
            _panel?.Dispose();
            _broker?.Dispose();
        }

        /// <summary>
        /// True once a message has arrived on sTopic and the latest one passes check; earlier
        /// messages on the topic are overwritten.
        /// </summary>
        private bool Got(string sTopic, Func<string, bool> check)
        {
            lock (_dicLast)
                return _dicLast.TryGetValue(sTopic, out string sMsg) && check(sMsg);
        }

        [Fact]
        public void PropertiesConnectAndPublishConfigLogAndStatusTopics()
        {
            _sub.SetConnectionProperties("127.0.0.1", _broker.Port, false);
            _sub.SetUserCredentials("monitor", "secret");
            _sub.OnMessageEvent += (t, m, p) => { lock (_dicLast) _dicLast[t] = m; };
            _sub.AddTopic("fm/#");
            _sub.Start();
            // The probe round trip proves the subscription is active before the service starts, so
            // no service message is missed. Publish can fail while the client is connecting, so it
            // is part of the retried condition.
            ServiceRunner.WaitUntil(() => _sub.IsConnected && _sub.Publish("fm/probe", false, "1") && Got("fm/probe", m => true), 60, "subscriber ready");
            _srv.Start();
            using (Client c = _srv.Connect())
            {
                _panel.Configure(c.Srv);
                _panel.Start(c.Srv);
                MqttProperties prop = new MqttProperties { Enabled = true, Address = "127.0.0.1", Port = _broker.Port, User = "monitor", Password = Crypto.EncryptingString("secret"), Topic = "fm" };
                Assert.Equal(CommunicationResult.Ok, c.Srv.WMQTTSetProperties(prop));
                c.Srv.WMQTTGetProperties(out MqttProperties propRead);
                // What is read back equals what was set, including the password in its encrypted
                // form.
                Assert.Equal(prop, propRead);
                // Config arrives after the properties are set and names the system and the Kitchen
                // device from PanelRig.
                ServiceRunner.WaitUntil(() => Got("fm/Config", m => m.Contains("\"description\": \"Sys A\"") && m.Contains("\"description\": \"Kitchen\"")), 120, "Config message");

                // A warning event inserted directly; its Log message must carry the localized text
                // of the Details key and eventType 2.
                c.Srv.WInsertEvent(new Event { Type = EventType.Warning, DateTime = DateTime.Now, Description = "SrvCore_SMTPSendFailed", Details = "SrvCore_SMTPNoAddress" }, out long nId, new User());
                ServiceRunner.WaitUntil(() => Got("fm/Log", m => m.Contains("\"message\": \"" + Resources.ResourceManager.GetString("SrvCore_SMTPNoAddress", Resources.Culture) + "\"") && m.Contains("\"eventType\": 2")), 120, "Log message");

                // The fire at Kitchen must update the status topics of the device, zone 3 and the
                // panel.
                _panel.Send("fire 1 0 5");
                ServiceRunner.WaitUntil(() => Got("fm/Device/1/1/1/5/status", m => m == "3") && Got("fm/Zone/1/3/status", m => m == "3")
                    && Got("fm/Panel/1/1/status", m => m.Contains("\"Fire\":true")), 120, "status topics after the fire");
            }
        }
    }

    /// <summary>
    /// The panel stand-in (stubs/PanelSim) on a free port with the given devices file; Send hands
    /// it one command and expects "ok" as its answer.
    /// </summary>
    internal class PanelStandIn : IDisposable
    {
        public readonly int Port = ServiceRunner.FreePort();
        /// <summary>
        /// Temp file holding the devices text passed to PanelSim; it is deleted on Dispose.
        /// </summary>
        private readonly string _sFile = Path.GetTempFileName();
        private readonly Proc _sim;

        public PanelStandIn(string sDevices)
        {
            File.WriteAllText(_sFile, sDevices);
            _sim = new Proc("mono", Path.Combine(ServiceRunner.BuildDir, "PanelSim.exe") + " " + Port + " " + _sFile);
            ServiceRunner.WaitUntil(() => _sim.Lines.Contains("listening " + Port), 60, "panel stand-in");
        }

        public void Send(string sCommand)
        {
            // Locked so that concurrent senders do not interleave, because the line at index
            // nLines must be the answer to this command.
            lock (_sim)
            {
                int nLines = _sim.Lines.Count;
                _sim.Send(sCommand);
                // Waits for any new output line, then requires it to be exactly "ok".
                ServiceRunner.WaitUntil(() => _sim.Lines.Count > nLines, 30, sCommand);
                Assert.Equal("ok", _sim.Lines[nLines]);
            }
        }

        public void Dispose()
        {
            // The process is killed before its devices file is deleted.
            _sim.Dispose();
            File.Delete(_sFile);
        }
    }

    /// <summary>
    /// The panel stand-in with one Gekko system (number 1, panel 1) and its configuration in the
    /// service: zone 3, devices at loop 1 addresses 5 and 6 in zone 3 and 7 in no zone.
    /// </summary>
    internal class PanelRig : IDisposable
    {
        /// <summary>
        /// Started on construction, so the port is already listening when Configure points the
        /// system at it.
        /// </summary>
        private readonly PanelStandIn _sim = new PanelStandIn("panel 1 49\n1 0 5 5 25 3 Kitchen\n1 0 6 5 25 3 Hall\n1 0 7 6 25 0 Store\n");
        /// <summary>
        /// Set by Configure and reloaded by Start, so Configure must run first.
        /// </summary>
        private QUANOMEXSystem _sys;
        /// <summary>
        /// Filled by the insert calls in Configure; tests use them to scope notification rules.
        /// </summary>
        public long PanelId;
        public long[] DeviceIds = new long[3];

        public void Configure(ISrvWCF srv)
        {
            _sys = new QUANOMEXSystem { SystemNumber = 1, CommType = SystemComType.TCP, IPAddress = "127.0.0.1", Port = _sim.Port, SerialCommsParam = "", Description = "Sys A" };
            // out _sys.Id writes the new id straight into the object that Start later passes to
            // WReloadSystem.
            srv.WInsertSystem(_sys, out _sys.Id, new User());
            srv.WInsertPanel(new Panel { RefSystem = _sys.Id, PanelNumber = 1, PanType = PanelType.Gekko, Description = "Panel A" }, out PanelId, new User());
            srv.WInsertZone(new Zone { RefSystem = _sys.Id, ZoneNumber = 3, Description = "Zone 3" }, out long nZoneId, new User());
            string[] aNames = { "Kitchen", "Hall", "Store" };
            // For i = 0, 1, 2 the devices get addresses 5, 6, 7 and names Kitchen, Hall, Store;
            // the third gets RefZone 0, which puts it in no zone.
            for (int i = 0; i < 3; i++)
                srv.WInsertDevice(new Device { RefPanel = PanelId, RefZone = i < 2 ? nZoneId : 0, Loop = 1, Address = 5 + i, DevType = DeviceType.OpticalDetector, Description = aNames[i], CameraURL = "" }, out DeviceIds[i], new User());
        }

        /// <summary>Loads the system and waits for the first status poll.</summary>
        public void Start(ISrvWCF srv)
        {
            srv.WReloadSystem(_sys);
            ServiceRunner.WaitUntil(() => ServiceRunner.Events(srv, "SrvPanel_Normal").Count > 0, 120, "panel polled");
        }

        public void Send(string sCommand)
        {
            _sim.Send(sCommand);
        }

        public void Dispose()
        {
            _sim.Dispose();
        }
    }
}
