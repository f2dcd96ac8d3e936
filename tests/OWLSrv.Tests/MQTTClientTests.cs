using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Vallator.QUANOMEX.Utils;
using Xunit;

namespace Vallator.QUANOMEX.OWLSrv.Tests
{
    /// <summary>
    /// Debian's mosquitto on 127.0.0.1 and a free port: anonymous clients allowed, or with a user
    /// only that user and password.
    /// </summary>
    internal class Broker : IDisposable
    {
        /// <summary>
        /// Free when asked; mosquitto binds it only later, and the constructor waits until a TCP
        /// connect to it succeeds.
        /// </summary>
        public readonly int Port = ServiceRunner.FreePort();
        /// <summary>
        /// Base name of the config file; the password file, when there is one, is this name plus
        /// ".pw", and a new GUID per broker keeps brokers in parallel tests apart.
        /// </summary>
        private readonly string _sConf = Path.Combine(Path.GetTempPath(), "mosquitto_" + Guid.NewGuid().ToString("N"));
        private readonly Proc _proc;

        public Broker(string sUser = null, string sPassword = null)
        {
            string sConf = "listener " + Port + " 127.0.0.1\nallow_anonymous " + (sUser == null ? "true" : "false\npassword_file " + _sConf + ".pw") + "\n";
            // mosquitto_passwd -c -b creates the password file holding the one user given on the
            // command line; waiting for it to exit makes the file exist before mosquitto reads the
            // config.
            if (sUser != null)
                Process.Start(ServiceRunner.StartInfo("mosquitto_passwd", "-c -b " + _sConf + ".pw " + sUser + " " + sPassword, Path.GetTempPath())).WaitForExit();
            File.WriteAllText(_sConf, sConf);
            _proc = new Proc("/usr/sbin/mosquitto", "-c " + _sConf);
            // Returns only once the broker accepts connections, so tests can connect right away.
            Proc.WaitPort(Port);
        }

        public void Dispose()
        {
            // The process is killed before its files are removed; File.Delete does nothing for a
            // missing file, so the .pw delete is harmless for an anonymous broker.
            _proc.Dispose();
            File.Delete(_sConf);
            File.Delete(_sConf + ".pw");
        }
    }

    public class MQTTClientTests : IDisposable
    {
        private readonly Broker _broker = new Broker();
        private readonly List<MQTTClient> _clients = new List<MQTTClient>();

        public void Dispose()
        {
            // Clients are stopped before the broker goes away, so none is still connected when the
            // broker process is killed.
            foreach (MQTTClient c in _clients)
                c.Stop();
            _broker.Dispose();
        }

        /// <summary>
        /// Every client goes into _clients, so Dispose stops it even when the test fails before its
        /// own Stop.
        /// </summary>
        private MQTTClient NewClient(int nPort)
        {
            MQTTClient c = new MQTTClient();
            c.SetConnectionProperties("127.0.0.1", nPort, false);
            _clients.Add(c);
            return c;
        }

        private static bool Has(List<string> list, string s)
        {
            // The list is filled from the client's message thread, so reads lock the same object.
            lock (list)
                return list.Contains(s);
        }

        /// <summary>
        /// Publish gives up when its call has not run within 5 seconds, which a busy test process
        /// can cause; such a call sent nothing, so it is tried again.
        /// </summary>
        private static void Publish(MQTTClient c, string sTopic, bool bRetain, string sMsg)
        {
            // WaitUntil calls it again until it returns true, for up to 60 seconds, naming the
            // topic on timeout.
            ServiceRunner.WaitUntil(() => c.Publish(sTopic, bRetain, sMsg), 60, "publish " + sTopic);
        }

        [Fact]
        public void PublishRetainedReachesLaterSubscriberOnMatchingTopics()
        {
            MQTTClient pub = NewClient(_broker.Port);
            int nConnected = 0;
            // Counts connect callbacks; the assert below expects exactly one for one Start.
            pub.OnConnectedEvent += p => nConnected++;
            Assert.True(pub.Start());
            ServiceRunner.WaitUntil(() => pub.IsConnected, 60, "publisher connected");
            Assert.Equal(1, nConnected);
            // Retained, so the broker keeps it for the subscriber that connects later.
            Publish(pub, "fm/panel/1", true, "fire");

            MQTTClient sub = NewClient(_broker.Port);
            // Each message callback receives this value as p, so entries end in "@sub".
            sub.CallbackParam = "sub";
            List<string> listGot = new List<string>();
            sub.OnMessageEvent += (t, m, p) => { lock (listGot) listGot.Add(t + "=" + m + "@" + p); };
            // The + matches exactly one level: fm/panel/1 and fm/zone/1 match, fm/zone/2 does not.
            sub.AddTopic("fm/+/1");
            sub.Start();
            ServiceRunner.WaitUntil(() => Has(listGot, "fm/panel/1=fire@sub"), 60, "retained message");

            // fm/zone/2 goes out first; the list must hold exactly the two matching entries once
            // fm/zone/1 has arrived, so a delivery of the non-matching topic would show up there.
            Publish(pub, "fm/zone/2", false, "other");
            Publish(pub, "fm/zone/1", false, "normal");
            ServiceRunner.WaitUntil(() => Has(listGot, "fm/zone/1=normal@sub"), 30, "live message");
            lock (listGot)
                Assert.Equal(new[] { "fm/panel/1=fire@sub", "fm/zone/1=normal@sub" }, listGot);

            // Stop closes the connection: nothing published afterwards reaches the stopped client.
            sub.Stop();
            Assert.False(sub.IsConnected);
            Publish(pub, "fm/zone/1", false, "stopped");
            // Gives a late delivery time to arrive before the count is checked.
            System.Threading.Thread.Sleep(1000);
            lock (listGot)
                Assert.Equal(2, listGot.Count);
        }

        [Fact]
        public void SubscribeThatTimesOutIsRetriedOnTheSameConnection()
        {
            // A broker that accepts the connection and leaves the first SUBSCRIBE unanswered.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the operating system pick a free port, which the client is then pointed
            // at.
            MQTTClient c = NewClient(((IPEndPoint)listener.LocalEndpoint).Port);
            c.AddTopic("fm/#");
            c.Start();
            // Counts SUBSCRIBE packets; a second one on this same accepted socket shows the client
            // retried without reconnecting.
            int nSubscribes = 0;
            using (TcpClient tcp = listener.AcceptTcpClient())
            {
                NetworkStream ns = tcp.GetStream();
                Stopwatch sw = Stopwatch.StartNew();
                // Each pass reads one MQTT packet: the fixed-header byte, the remaining length,
                // then the body.
                while (nSubscribes < 2 && sw.Elapsed.TotalSeconds < 30)
                {
                    int nType = ns.ReadByte(), nLen = 0, nShift = 0, b;
                    Assert.NotEqual(-1, nType);
                    // Remaining length uses MQTT's variable-length encoding, 7 bits per byte,
                    // lowest group first, continuing while the top bit is set; bytes 0xC1 0x02
                    // give 65 + (2 << 7) = 321.
                    do { b = ns.ReadByte(); nLen |= (b & 0x7F) << nShift; nShift += 7; } while (b > 0x7F);
                    byte[] aBody = new byte[nLen];
                    // Read may return fewer bytes than asked, so it loops until the body is
                    // complete.
                    for (int n = 0; n < nLen; )
                        n += ns.Read(aBody, n, nLen - n);
                    // CONNECT gets a CONNACK with return code 0 and PINGREQ a PINGRESP, which
                    // keeps the connection up; SUBSCRIBE (0x82, with its required flag bits) is
                    // only counted and never acknowledged.
                    if (nType == 0x10)
                        ns.Write(new byte[] { 0x20, 2, 0, 0 }, 0, 4);
                    else if (nType == 0xC0)
                        ns.Write(new byte[] { 0xD0, 0 }, 0, 2);
                    else if (nType == 0x82)
                        nSubscribes++;
                }
                // The loop ends after two SUBSCRIBEs or after 30 seconds; only the first case
                // passes.
                Assert.Equal(2, nSubscribes);
                Assert.True(c.IsConnected);
            }
            listener.Stop();
        }

        [Fact]
        public void BrokerDownReportsErrorOnceAndPublishFails()
        {
            // Nothing listens on this port, so every connect attempt fails.
            int nPort = ServiceRunner.FreePort();
            MQTTClient c = NewClient(nPort);
            List<string> listErrors = new List<string>();
            c.OnEventEvent += (bError, sMsg, p) => { lock (listErrors) listErrors.Add(bError + " " + sMsg); };
            // Counts trace lines carrying the client's connect-failure text for this address; two
            // of them show that a retry happened.
            AttemptCounter attempts = new AttemptCounter("MQTT unable to connect [127.0.0.1:" + nPort + "]");
            Trace.Listeners.Add(attempts);
            try
            {
                c.Start();
                ServiceRunner.WaitUntil(() => attempts.Count >= 2, 60, "second connect attempt");
            }
            finally
            {
                // Removed even on timeout, so the listener does not keep counting during later
                // tests.
                Trace.Listeners.Remove(attempts);
            }
            Assert.False(c.IsConnected);
            // Two failed attempts still give a single error callback, carrying the same text as
            // LastError.
            Assert.Equal(new[] { "True " + c.LastError }, listErrors);
            Assert.False(c.Publish("fm/x", false, "y"));
            Assert.NotEqual("", c.LastError);
        }

        /// <summary>
        /// A TraceListener that counts WriteLine messages containing the given text; Write output
        /// is ignored.
        /// </summary>
        private class AttemptCounter : TraceListener
        {
            private readonly string _sText;
            public int Count;

            public AttemptCounter(string sText)
            {
                _sText = sText;
            }

            public override void Write(string sMessage)
            {
            }

            public override void WriteLine(string sMessage)
            {
                if (sMessage.Contains(_sText))
                    Count++;
            }
        }

        [Fact]
        public void TopicMatchFollowsWildcardRules()
        {
            // Each entry is topic|filter. "/x" matches "+/+" because the empty first level counts
            // as a level, and "a" matches "a/#" because # also covers the parent level.
            string[] aMatch = { "a/b|a/b", "a/b|a/+", "a/b|+/+", "/x|+/+", "a/|a/+", "a|a/#", "a/b/c|a/#", "a/b|#", "a/b/c|a/+/#", "a/b|a/+/#" };
            // Wildcards count only as whole levels ("a+" and "a#" fail), # must come last ("#/b"
            // fails), and an empty topic or an empty filter matches nothing.
            string[] aNoMatch = { "a/b|a/c", "a/bc|a/b", "a/b|a/b/c", "a/b/c|a/+", "ab|a+", "ab|+b", "a/b|a#", "a/b|#/b", "a|a/+/#", "|#", "a|" };
            foreach (string s in aMatch)
                Assert.True(MQTTClient.TopicMatch(s.Split('|')[0], s.Split('|')[1]), s);
            foreach (string s in aNoMatch)
                Assert.False(MQTTClient.TopicMatch(s.Split('|')[0], s.Split('|')[1]), s);
        }
    }
}
