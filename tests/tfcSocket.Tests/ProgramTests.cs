using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace tfcSocket.Tests
{
    /// <summary>
    /// Les feines del programa, tal com les fa un usuari: la finestra, els stand-ins i Remoting
    /// </summary>
    [Collection("Programa")]
    public class ProgramTests
    {
        private cProgramFixture fx;
        private string[] pLectures;

        public ProgramTests(cProgramFixture fixture)
        {
            fx = fixture;
            pLectures = File.ReadAllLines(Path.Combine(fx.Arrel, "stubs/SerialForwarder/lectures.txt"));
        }

        private static cTFCmanager Manager()
        {
            // Activator.GetObject gives a proxy for the URL in the RemoteObjectServer setting, so
            // calls on it go through Remoting as they would from another process.
            return (cTFCmanager)Activator.GetObject(typeof(cTFCmanager), ConfigurationManager.AppSettings["RemoteObjectServer"]);
        }

        // Connecta al forwarder i espera que les darreres línies del log siguin les lectures del fitxer,
        // una per segon: més temps que el lease del fixture sense cap crida al gestor
        private string[] ConnectAndReadAll()
        {
            fx.Connect("127.0.0.1", fx.SFport.ToString());
            string[] darreres = null;
            Assert.True(cProgramFixture.Wait(() =>
            {
                // Takes the last pLectures.Length lines of the log in their order, then cuts each
                // one after its first ": ", which drops the "dd-mm-yyyy hh:mm:ss: " prefix because
                // the colons inside the time have no space after them.
                darreres = fx.Log().Reverse().Take(pLectures.Length).Reverse().ToArray();
                return darreres.Select(l => l.Substring(l.IndexOf(": ") + 2)).SequenceEqual(pLectures);
            }));
            return darreres;
        }

        private void Disconnect()
        {
            int mark = fx.SerialForwarder.Count;
            fx.Click("btnDesconectar");
            Assert.NotNull(fx.SerialForwarder.WaitLine(mark, l => l == "Connexió tancada"));
        }

        [Fact]
        public void Start_ShowsWindowAndPublishesManager()
        {
            Assert.Equal("TFC Sockets", fx.UI(() => fx.Form.Text));
            Assert.True(fx.Enabled("btnConectar"));
            Assert.False(fx.Enabled("btnDesconectar"));
            // A remote call returns, which shows the manager is published, and it has no station
            // 0.
            Assert.Null(Manager().getStation(0));
        }

        [Fact]
        public void Save_InsertsRowInMissatges()
        {
            TFCMSG msg = cTFCmanager.XmlToObj(Encoding.ASCII.GetBytes("<TFCMSG><From>7</From><To>999</To><Type>2003</Type><Data>3.1</Data></TFCMSG>"));
            int mark = fx.SqlServer.Count;
            Assert.True(msg.Save());
            Assert.Matches(@"^INSERT INTO Missatges\(DataHora,Origen,Desti,Tipus,Dades\) VALUES\(\d{14},7,999,2003,@Dades\) \| @Dades=3\.1 \| 1 fila\(es\)$",
                fx.SqlServer.WaitLine(mark, l => l.StartsWith("INSERT")));
        }

        [Fact]
        public void Execute_RefusedSqlThrowsSqlException()
        {
            Assert.Throws<SqlException>(() => cDB.Execute("INSERT INTO NoExisteix(A) VALUES(1)"));
        }

        [Fact]
        public void Connect_LogsEachMessageAndTogglesButtons()
        {
            try
            {
                // Every line read carries the timestamp prefix followed by the XML as received.
                Assert.All(ConnectAndReadAll(), l => Assert.Matches(@"^\d{2}-\d{2}-\d{4} \d{2}:\d{2}:\d{2}: <TFCMSG>", l));
                Assert.False(fx.Enabled("btnConectar"));
                Assert.True(fx.Enabled("btnDesconectar"));
            }
            finally
            {
                Disconnect();
            }
        }

        [Fact]
        public void RemoteCaller_GetsLatestReadingOfStation()
        {
            try
            {
                ConnectAndReadAll();
            }
            finally
            {
                // Disconnecting first means the manager is queried only after the readings have
                // been stored and the connection is closed.
                Disconnect();
            }
            // Com ho faria un altre programa, per Remoting
            cTFCmanager manager = Manager();
            Assert.Equal("22.0", manager.getStation(1).getLectura(enTFCmessageType.MSG_TEMPERATURE).Dades);
            Assert.Equal("2.9", manager.getStation(2).getLectura(enTFCmessageType.MSG_BATTERY).Dades);
            Assert.Null(manager.getStation(2).getLectura(enTFCmessageType.MSG_LIGHT));
            Assert.Null(manager.getStation(3));
        }

        [Fact]
        public void Disconnect_ClosesConnectionAfterLease()
        {
            // No try/finally here because the disconnect itself is under test: by then the
            // connection has been open longer than the fixture's 2-second lease, and it must still
            // close and swap the buttons back.
            ConnectAndReadAll();
            Disconnect();
            Assert.True(fx.Enabled("btnConectar"));
            Assert.False(fx.Enabled("btnDesconectar"));
        }

        [Fact]
        public void Actions_SendWholeXmlAndLogReply()
        {
            try
            {
                fx.Connect("127.0.0.1", fx.SFport.ToString());
                foreach (string boto in new[] { "btnAccion1", "btnAccion2" })
                {
                    int mark = fx.SerialForwarder.Count;
                    fx.Click(boto);
                    string linia = fx.SerialForwarder.WaitLine(mark, l => l.StartsWith("Rebut"));
                    // The size printed is the packet's length byte, which counts the 8-byte header
                    // and the payload; the header bytes must match those the program writes.
                    Assert.StartsWith("Rebut 88 bytes [00-FF-FF-00-00-50-00-21]: ", linia);
                    // The payload after "]: " is parsed back into a TFCMSG to check its type and
                    // destination.
                    TFCMSG msg = cTFCmanager.XmlToObj(Encoding.ASCII.GetBytes(linia.Substring(linia.IndexOf("]: ") + 3)));
                    int tipus = (int)(boto == "btnAccion1" ? enTFCmessageType.MSG_DO_ACTION_1 : enTFCmessageType.MSG_DO_ACTION_2);
                    Assert.Equal(tipus, msg.Type);
                    Assert.Equal(1, msg.To);
                    string resposta = "<TFCMSG><From>1</From><To>999</To><Type>" + (tipus + 1) + "</Type><Data>0</Data></TFCMSG>";
                    Assert.True(cProgramFixture.Wait(() => fx.Log().Any(l => l.EndsWith(": " + resposta))));
                }
            }
            finally
            {
                Disconnect();
            }
        }

        [Fact]
        public void Reader_JoinsSegmentedPacketAndLogsLostConnection()
        {
            TcpListener server = cProgramFixture.Forwarder();
            try
            {
                fx.Connect("127.0.0.1", cProgramFixture.Port(server).ToString());
                using (TcpClient client = server.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    // The test plays the forwarder itself: it sends the 2-byte greeting and reads
                    // back the 2 bytes the program returns before sending any packet.
                    stream.Write(new byte[] { (byte)'U', (byte)' ' }, 0, 2);
                    stream.Read(new byte[2], 0, 2);
                    byte[] xml = Encoding.ASCII.GetBytes(pLectures[0]);
                    // The length byte and header go first and the payload 300 ms later, so the
                    // program's reader must join two separate reads into one packet.
                    stream.Write(new byte[] { (byte)(8 + xml.Length), 0, 0xff, 0xff, 0, 0, 0x50, 0, 0x21 }, 0, 9);
                    Thread.Sleep(300);
                    stream.Write(xml, 0, xml.Length);
                    Assert.True(cProgramFixture.Wait(() => fx.Log().Any(l => l.EndsWith(": " + pLectures[0]))));
                }
                // After the using block closes the socket, the program's last log line must be an
                // error.
                Assert.True(cProgramFixture.Wait(() => fx.Log().Last().Contains(": Error: ")));
            }
            finally
            {
                fx.Click("btnDesconectar");
                server.Stop();
            }
        }

        [Fact]
        public void Connect_RefusedLogsErrorAndProgramGoesOn()
        {
            TcpListener server = cProgramFixture.Forwarder();
            // Stopping the listener leaves a port with nobody on it, so the connection is refused;
            // the log is cleared so that the error is its only line.
            server.Stop();
            fx.Click("btnLimpiar");
            try
            {
                fx.Connect("127.0.0.1", cProgramFixture.Port(server).ToString());
                Assert.True(cProgramFixture.Wait(() => fx.Log().Length == 1));
                Assert.Contains(": Error: ", fx.Log()[0]);
            }
            finally
            {
                fx.Click("btnDesconectar");
            }
        }

        [Fact]
        public void Reader_DoesNotKeepProgramAliveAfterWindowCloses()
        {
            TcpListener server = cProgramFixture.Forwarder();
            cTFCmanager manager = new cTFCmanager();
            manager.connectSF("127.0.0.1", cProgramFixture.Port(server));
            // The private field thReceive is read by reflection; a background thread does not keep
            // the .NET process alive once the window closes.
            Thread lector = (Thread)typeof(cTFCmanager).GetField("thReceive", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
            Assert.True(lector.IsBackground);
            manager.disconnectSF();
            server.Stop();
        }

        [Fact]
        public void Connect_WithEmptyFieldDoesNothing()
        {
            int mark = fx.SerialForwarder.Count;
            fx.Connect("", fx.SFport.ToString());
            fx.Connect("127.0.0.1", "");
            Assert.Null(fx.SerialForwarder.WaitLine(mark, l => l == "Client connectat", 2));
            Assert.True(fx.Enabled("btnConectar"));
            Assert.False(fx.Enabled("btnDesconectar"));
        }

        [Fact]
        public void Clear_EmptiesLog()
        {
            fx.Form.logText("<TFCMSG/>");
            fx.Click("btnLimpiar");
            Assert.Empty(fx.Log());
        }

        [Fact]
        public void Log_DropsOldestTwentyPastTwoHundred()
        {
            fx.Click("btnLimpiar");
            for (int i = 0; i < 202; i++)
                fx.Form.logText("L" + i);
            string[] log = fx.Log();
            // 202 lines in and the 20 oldest cut once past 200 leave 182, running from L20 to
            // L201.
            Assert.Equal(182, log.Length);
            Assert.EndsWith(": L20", log[0]);
            Assert.EndsWith(": L201", log[181]);
        }
    }
}
