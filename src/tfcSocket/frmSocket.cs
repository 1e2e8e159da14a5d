/*
 * Provides the window that drives a remote cTFCmanager. The constructor gets a proxy from the URL
 * in the RemoteObjectServer app setting, and the buttons forward connect, disconnect and the two
 * actions to it. Connect and disconnect swap which of their two buttons is enabled, so only one is
 * active at a time. Log lines from other threads arrive through logText, which marshals them onto
 * the UI thread before addTextLog trims and appends them.
 */
using System;
using System.Windows.Forms;
using System.Configuration; 
    

namespace tfcSocket
{
    public partial class frmSocket : System.Windows.Forms.Form
    {
        delegate void addTextDelegate(string s);
        addTextDelegate addText;

        #region COMPONENTS

        private cTFCmanager pManager;
        private System.Windows.Forms.TextBox edtIP;
        private System.Windows.Forms.Label lblIP;
        private System.Windows.Forms.Label lblPort;
        private System.Windows.Forms.TextBox edtPort;
        private System.Windows.Forms.Button btnConectar;
        private System.Windows.Forms.Button btnDesconectar;
        private System.Windows.Forms.ListBox lbxLog;
        private System.Windows.Forms.Button btnLimpiar;
        private System.Windows.Forms.Button btnAccion1;
        private System.Windows.Forms.Button btnAccion2;

        #endregion COMPONENTS

        #region WINDOWS CODE

        public frmSocket()
        {
            // Initializing all contents of the main Form.
            InitializeComponent();

            string remoteObjectServer = ConfigurationManager.AppSettings["RemoteObjectServer"].ToString();
            // GetObject only builds a proxy; nothing reaches the server until a method is called,
            // so a wrong URL shows up on the first button press.
            pManager = (cTFCmanager)Activator.GetObject(typeof(cTFCmanager), remoteObjectServer);

            addText =new addTextDelegate(addTextLog);
            btnConectar.Enabled = true;
            btnDesconectar.Enabled = false;
        }

        #endregion WINDOWS CODE

        #region USER CODE

        private void btnConectar_Click(object sender, EventArgs e)
        {
            if (edtIP.Text == "") return;
            if (edtPort.Text == "") return;

            try
            {
                // Bad port text, or an IP that IPAddress.Parse rejects, raises FormatException,
                // which is logged and leaves both buttons unchanged.
                pManager.connectSF(edtIP.Text, Convert.ToInt32(edtPort.Text));
            }
            catch (FormatException ex)
            {
                // IP o port mal escrits: no es connecta
                addTextLog("Error: " + ex.Message);
                return;
            }
            btnConectar.Enabled = false;
            btnDesconectar.Enabled = true;
        }

        private void btnDesconectar_Click(object sender, EventArgs e)
        {
            // The buttons are reset even when no receive thread was ever started.
            pManager.disconnectSF();
            btnConectar.Enabled = true;
            btnDesconectar.Enabled = false;
        }

        private void addTextLog(string log)
        {
           // Once more than 200 entries exist, the oldest 20 are dropped before appending: 201
           // items become 181, then 182 after the add. Selecting the last item keeps the newest
           // line in view.
           lbxLog.BeginUpdate();
           // Si hi massa missatges al log, esborrar-ne 20
           if (lbxLog.Items.Count > 200)
              for (int i = 0; i < 20; i++)
                 lbxLog.Items.RemoveAt(0);
           // Fi d'esborrament de missatges.

           lbxLog.Items.Add(
              String.Format("{0}: {1}", DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), log));
           lbxLog.SelectedIndex = lbxLog.Items.Count - 1;
           lbxLog.EndUpdate();
           Application.DoEvents();
        }

        #endregion USER CODE

        private void btnLimpiar_Click(object sender, EventArgs e)
        {
            lbxLog.Items.Clear();
        }

        private void btnAccion1_Click(object sender, EventArgs e)
        {
            pManager.doAction1();
        }

        private void btnAccion2_Click(object sender, EventArgs e)
        {
            pManager.doAction2();
        }

        public void logText(string txt)
        {
            // Invoke runs addTextLog on the list box's own thread and blocks the caller until it
            // finishes, which is what lets the socket thread log safely.
            lbxLog.Invoke(addText, new object[] { txt });
        }

    }

}
