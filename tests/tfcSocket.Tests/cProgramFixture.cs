using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace tfcSocket.Tests
{
    /// <summary>
    /// Un stand-in (stubs/) arrencat com a procés, amb les línies que escriu
    /// </summary>
    public class cStub : IDisposable
    {
        private Process pProcess;
        private List<string> pLines = new List<string>();

        public cStub(string arrel, string nom, params string[] args)
        {
            string config = Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
            string dll = Path.Combine(arrel, "stubs", nom, "bin", config, "net10.0", nom + ".dll");
            ProcessStartInfo psi = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + string.Join(" ", args));
            psi.WorkingDirectory = arrel;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            pProcess = Process.Start(psi);
            // Output events arrive on another thread while tests read the list, hence the lock; a
            // null Data marks the end of the stream and is not stored.
            pProcess.OutputDataReceived += (s, e) => { if (e.Data != null) lock (pLines) pLines.Add(e.Data); };
            pProcess.BeginOutputReadLine();
            Assert.NotNull(WaitLine(0, l => l.StartsWith("Escoltant")));
        }

        public int Count
        {
            get { lock (pLines) return pLines.Count; }
        }

        // Primera línia des de la posició des que compleix la condició, o null
        public string WaitLine(int des, Func<string, bool> condicio, int segons = 20)
        {
            string linia = null;
            // Each poll scans again from position des under the lock, so lines added between polls
            // are seen.
            cProgramFixture.Wait(() => { lock (pLines) linia = pLines.Skip(des).FirstOrDefault(condicio); return linia != null; }, segons);
            return linia;
        }

        public void Dispose()
        {
            pProcess.Kill();
        }
    }

    /// <summary>
    /// Els dos stand-ins i el programa, arrencat per Program.Main una sola vegada:
    /// el canal TCP 12500 només es pot registrar un cop per procés.
    /// </summary>
    public class cProgramFixture : IDisposable
    {
        public string Arrel = AppDomain.CurrentDomain.BaseDirectory;
        public cStub SqlServer;
        public cStub SerialForwarder;
        public int SFport;
        public frmSocket Form;
        private string pDB = Path.Combine(Path.GetTempPath(), "tfc-" + Guid.NewGuid() + ".db");

        public cProgramFixture()
        {
            // Climbs one directory at a time from the test binaries until the folder holding
            // tfcSocket.slnx is found.
            while (!File.Exists(Path.Combine(Arrel, "tfcSocket.slnx")))
                Arrel = Path.GetDirectoryName(Arrel.TrimEnd(Path.DirectorySeparatorChar));

            TcpListener lliure = Forwarder();
            SFport = Port(lliure);
            lliure.Stop();
            SqlServer = new cStub(Arrel, "SqlServer", "src/TFC.sql", pDB);
            SerialForwarder = new cStub(Arrel, "SerialForwarder", SFport.ToString(), "stubs/SerialForwarder/lectures.txt");

            // Leases de segons: un gestor que no visqués tant com el programa es perdria durant els tests
            LifetimeServices.LeaseTime = TimeSpan.FromSeconds(2);
            LifetimeServices.RenewOnCallTime = TimeSpan.FromSeconds(2);
            // The lease manager checks every second, so a 2-second lease that receives no calls
            // ends within about 3 seconds.
            LifetimeServices.LeaseManagerPollTime = TimeSpan.FromSeconds(1);

            Type program = typeof(frmSocket).Assembly.GetType("tfcSocket.Program");
            // Main is private and static, so it is found by reflection and invoked with no
            // arguments.
            Thread ui = new Thread(() => program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            // Windows Forms needs a single-threaded apartment; the background flag keeps this
            // thread from holding the test process open.
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(Wait(() =>
            {
                // The static field pFormSocket is read on every poll until the form exists, has
                // its handle and is visible.
                Form = (frmSocket)program.GetField("pFormSocket").GetValue(null);
                return Form != null && Form.IsHandleCreated && Form.Visible;
            }));
        }

        // Un forwarder dins del test, en un port lliure, per a enviar el que el stand-in no envia
        public static TcpListener Forwarder()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            return server;
        }

        public static int Port(TcpListener server)
        {
            return ((IPEndPoint)server.LocalEndpoint).Port;
        }

        public static bool Wait(Func<bool> condicio, int segons = 20)
        {
            DateTime fi = DateTime.Now.AddSeconds(segons);
            while (!condicio())
            {
                if (DateTime.Now > fi) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public T UI<T>(Func<T> f)
        {
            // Form.Invoke runs f on the form's thread and blocks until it returns, passing back
            // its result.
            return (T)Form.Invoke(f);
        }

        public void Click(string boto)
        {
            // Returning 0 only lets an action with no result go through UI<T>.
            UI(() => { ((Button)Form.Controls[boto]).PerformClick(); return 0; });
        }

        public bool Enabled(string boto)
        {
            return UI(() => Form.Controls[boto].Enabled);
        }

        public string[] Log()
        {
            return UI(() => ((ListBox)Form.Controls["lbxLog"]).Items.Cast<object>().Select(o => o.ToString()).ToArray());
        }

        public void Connect(string ip, string port)
        {
            UI(() => { Form.Controls["edtIP"].Text = ip; Form.Controls["edtPort"].Text = port; return 0; });
            Click("btnConectar");
        }

        public void Dispose()
        {
            UI(() => { Form.Close(); return 0; });
            SqlServer.Dispose();
            SerialForwarder.Dispose();
            File.Delete(pDB);
        }
    }

    [CollectionDefinition("Programa")]
    public class cProgramCollection : ICollectionFixture<cProgramFixture>
    {
    }
}
