/*
 * Implements the client side of a framed TCP link and keeps the readings it receives. readSocket,
 * run on a background thread started by connectSF, connects, echoes the server's opening bytes,
 * then loops: each frame is one length byte followed by that many bytes, and the bytes from offset
 * 8 on are an XML-serialized TFCMSG. Each message is stored in the database, filed under its
 * sender's cStation, which keeps its last 100 readings in a ring, and echoed to the form's log.
 * Action requests are parked in the shared pending field and sent by the same thread while it
 * waits for input.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Windows.Forms;
using System.Data.SqlClient;

namespace tfcSocket
{
    [Serializable]
    public class TFCMSG
    {
        public int From;
        public int To;
        public int Type;
        public string Data;


        public bool Save()
        {
            String query = "INSERT INTO Missatges(DataHora,Origen,Desti,Tipus,Dades) VALUES({0},{1},{2},{3},@Dades)";
            string query2 = string.Format(query, DateTime.Now.ToString("yyyyMMddHHmmss"),From,To,Type);
            return cDB.Execute(query2, new SqlParameter("@Dades", Data ?? string.Empty));
        }
    }

    /// <summary>
    /// Message types enumeration
    /// </summary>
    public enum enTFCmessageType : int
    {
        /// <summary>
        /// These are the integers carried in TFCMSG.Type. cLectura casts them back, so a type
        /// outside this list still survives as an unnamed enum value.
        /// </summary>
        MSG_TEMPERATURE = 2001,
        MSG_LIGHT = 2002,
        MSG_BATTERY = 2003,
        MSG_HALL = 2004,
        MSG_DO_ACTION_1 = 2005,
        MSG_DONE_ACTION_1 = 2006,
        MSG_DO_ACTION_2 = 2007,
        MSG_DONE_ACTION_2 = 2008
    }

    [Serializable]
    public class cLectura
    {
        protected int pId;
        protected enTFCmessageType pTipus;
        protected string pDades;
        protected DateTime pMoment;

        /// <summary>
        /// Moment is the local time of receipt, not anything carried in the message; getLectura
        /// relies on it to pick the newest reading.
        /// </summary>
        public cLectura(TFCMSG msg)
        {
            pId = msg.From;
            pTipus = (enTFCmessageType)msg.Type;
            pDades = msg.Data;
            pMoment = DateTime.Now;
        }

        public int Id
        {
            get { return pId; }
            set { pId = value; }
        }

        public enTFCmessageType Tipus
        {
            get { return pTipus; }
            set { pTipus = value; }
        }

        public string Dades
        {
            get { return pDades; }
            set { pDades = value; }
        }

        public DateTime  Moment
        {
            get { return pMoment; }
            set { pMoment = value; }
        }
    }

    [Serializable]
    public class cStation
    {
        protected int pId;
        protected TFCMSG pLastMessage;
        protected string pLastXML;
        protected int pIX;
        protected int pCount;

        /// <summary>
        /// Ring of the last 100 readings: pIX is the next slot to overwrite, and pCount counts
        /// every message set, including overwritten ones.
        /// </summary>
        protected cLectura[] pLectures = new cLectura[100];

        public cStation()
        {
            pIX = 0;
            pCount = 0;
        }

        public int Id
        {
            get { return pId; }
            set { pId = value; }
        }

        public TFCMSG LastMessage
        {
            get { return pLastMessage; }
            // Setting LastMessage is how readings get recorded. With pIX at 99, the reading goes
            // to slot 99 and pIX wraps to 0, so the 101st message overwrites the first.
            set
            {
                pCount++;
                pLastMessage = value;
                pLectures[pIX] = new cLectura(value);
                if ((++pIX) >= 100) pIX = 0;
            }
        }

        public string LastXML
        {
            get { return pLastXML; }
            set { pLastXML = value; }
        }

        /// <summary>
        /// Scans all 100 slots instead of walking back from pIX and keeps the reading of the given
        /// type with the latest Moment. Returns null when none of that type is held; on equal
        /// Moments the lower slot wins.
        /// </summary>
        public cLectura getLectura(enTFCmessageType tipus)
        {
            DateTime max = DateTime.MinValue;
            cLectura resultat = null;
            for (int i = 0; i < 100; i++)
            {
                if (pLectures[i] != null && pLectures[i].Tipus == tipus)
                    if (pLectures[i].Moment > max)
                    {
                        max = pLectures[i].Moment;
                        resultat = pLectures[i];
                    }
            }
            return resultat;
        }
    }


    /// <summary>
    /// As a MarshalByRefObject it is used by reference through remoting, so form calls and the
    /// receive thread share this one instance's fields.
    /// </summary>
    [Serializable]
    public class cTFCmanager : MarshalByRefObject
    {
        private Thread thReceive;

        /// <summary>
        /// Writes no XML declaration, namespace attributes or indentation, keeping the text short,
        /// since sendPending has room for 80 bytes.
        /// </summary>
        public static string ObjToXml(TFCMSG obj)
        {
            StringBuilder sb = new StringBuilder();
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            XmlSerializer serializer = new XmlSerializer(typeof(TFCMSG));
            XmlTextWriter writer = new XmlTextWriterFormattedNoDeclaration(new StringWriter(sb));
            serializer.Serialize(writer, obj, namespaces);
            writer.Close();
            return sb.ToString();
        }

        /// <summary>
        /// The stream is rewound to 0 so the serializer reads from the start. Malformed XML makes
        /// Deserialize throw InvalidOperationException, which ends readSocket's loop through its
        /// catch.
        /// </summary>
        public static TFCMSG XmlToObj(byte[] xml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(TFCMSG));
            MemoryStream ms = new MemoryStream();
            ms.Write(xml, 0, xml.Length);
            ms.Position = 0;
            TFCMSG obj = (TFCMSG)serializer.Deserialize(ms);
            ms.Close();
            return obj;
        }

        protected int pIX = 0;
        /// <summary>
        /// Stations in first-seen order; slots below pIX are filled and the rest are unused.
        /// </summary>
        protected cStation[] pStations = new cStation[100];
        
        #region [TFCMANAGER LIFE]

        public cTFCmanager()
        {
            pIX = 0;
        }

        // El gestor publicat viu tant com el programa (sense lease de Remoting)
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #endregion  [TFCMANAGER LIFE]

        #region [TFCMANAGER UTILITIES]

        protected class XmlTextWriterFormattedNoDeclaration : XmlTextWriter
        {
            public XmlTextWriterFormattedNoDeclaration(System.IO.TextWriter w)
                : base(w)
            {
                base.Formatting = Formatting.None;
            }
            /// <summary>
            /// Doing nothing here is what drops the XML declaration from ObjToXml's output.
            /// </summary>
            public override void WriteStartDocument()
            {
                //noOp
            }
        }

        /// <summary>
        /// Linear search over the filled slots. When the id is not found and create is true, a new
        /// station takes slot pIX and pIX advances, so each id appears once.
        /// </summary>
        protected cStation getStation(int id, bool create)
        {
            int pos = 0;
            while (pos < pIX)
            {
                if (pStations[pos].Id == id)
                    return pStations[pos];
                pos++;
            }

            if (create)
            {
                pStations[pIX] = new cStation();
                pStations[pIX].Id = id;
                return (pStations[pIX++]);
            }
            else
                return null;
        }

        #endregion [TFCMANAGER UTILITIES]

        /// <summary>
        /// Lookup only; returns null for a sender never seen.
        /// </summary>
        public cStation getStation(int id)
        {
            return getStation(id, false);
        }

        /// <summary>
        /// Assigning LastMessage also records the reading in the station's ring.
        /// </summary>
        public void processMessage(TFCMSG msg, string xml)
        {
            cStation st = getStation(msg.From, true);
            if (st != null)
            {
                st.LastMessage = msg;
                st.LastXML = xml;
            }
        }

        /// <summary>
        /// The endpoint is parsed on the calling thread, so a bad address throws back to the caller
        /// before any thread starts. The background flag lets the process end while the thread is
        /// still reading.
        /// </summary>
        public void connectSF(string ip, int port)
        {
            IPEndPoint ipep = new IPEndPoint(IPAddress.Parse(ip), port); 
            thReceive = new Thread(new ParameterizedThreadStart(readSocket));
            // En segon pla: tancar la finestra acaba el programa encara que estigui connectat
            thReceive.IsBackground = true;
            thReceive.Start(ipep);           
        }

        /// <summary>
        /// Abort raises ThreadAbortException inside readSocket, whose catch closes the socket
        /// without logging; Join waits for that cleanup to finish.
        /// </summary>
        public void disconnectSF()
        {
            if (thReceive != null)
            {
                thReceive.Abort();
                thReceive.Join();
            }
        }

        /// <summary>
        /// Single-slot outbox shared between remoting calls and the receive thread; a new request
        /// replaces one not yet sent.
        /// </summary>
        private TFCMSG pending = null;

        /// <summary>
        /// Only queues the message; it goes out from readSocket's wait loop, so it stays queued
        /// while no connection is active.
        /// </summary>
        public void doAction1()
        {
            TFCMSG msgOut = new TFCMSG();
            msgOut.From = 999;
            msgOut.To = 1;
            msgOut.Type = (int)enTFCmessageType.MSG_DO_ACTION_1;
            msgOut.Data = "0";

            pending = msgOut;           
        }

        public void doAction2()
        {
            TFCMSG msgOut = new TFCMSG();
            msgOut.From = 999;
            msgOut.To = 1;
            msgOut.Type = (int)enTFCmessageType.MSG_DO_ACTION_2;
            msgOut.Data = "0";

            pending = msgOut;   
        }

        /// <summary>
        /// Frames the message as a length byte of 88 followed by an 88-byte block: a fixed 8-byte
        /// header, then the ASCII XML zero-padded to 80 bytes.
        /// </summary>
        protected void sendPending(Socket socket)
        {
            TFCMSG msg = pending;
            string sxml = cTFCmanager.ObjToXml(msg);

            byte[] bInfo = new byte[8 + 80];
            byte[] bBytes = new byte[1];
            bBytes[0] = Convert.ToByte(8 + 80);
            bInfo[0] = 0x00;
            bInfo[1] = 0xff;
            bInfo[2] = 0xff;
            bInfo[3] = 0x00;
            bInfo[4] = 0x00;
            bInfo[5] = 0x50;
            bInfo[6] = 0x00;
            bInfo[7] = 0x21;

            byte[] cadenaToSend = Encoding.ASCII.GetBytes(sxml);
            for (int i = 0; i < cadenaToSend.Length; i++)
                bInfo[i + 8] = cadenaToSend[i];
            for (int i = cadenaToSend.Length; i < 80; i++)
                bInfo[i + 8] = 0;

            // The length byte goes out as its own send, ahead of the block.
            socket.Send(bBytes);
            socket.Send(bInfo);

            // Només es buida si no s'ha demanat una altra acció mentre s'enviava
            Interlocked.CompareExchange(ref pending, null, msg);
        }

        /// <summary>
        /// Takes object because ParameterizedThreadStart passes one; any argument other than an
        /// IPEndPoint ends the thread at once.
        /// </summary>
        protected void readSocket(Object ip)
        {
            if (!(ip is IPEndPoint))
                return;

            byte[] bType = new byte[2];
            byte[] bInfo = new byte[255];
            byte[] bBytes= new byte[1];
            int result;
           
            // Crear el socket. 
            Socket sock = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                // Connectar el servidor.
                sock.Connect((IPEndPoint)ip);

                // Rebre la capçalera del servidor
                result = 0;

                // Reads up to two bytes of the server's opening data, retrying after 100 ms while
                // nothing is read, then sends the same buffer back.
                while (result == 0)
                {
                    Thread.Sleep(100);
                    result = sock.Receive(bType, bType.Length, SocketFlags.None);
                }
                sock.Send(bType);
                Thread.Sleep(100);

                      
                while (true)
                {
                    // Assegurar-se de que hi ha dades per a llegir
                    while (sock.Available == 0)
                    {
                        // While idle, checks every 50 ms for a pending action, so sends only
                        // happen between incoming frames.
                        Thread.Sleep(50);
                        if (pending != null) sendPending(sock);
                        // Si el forwarder ha tancat la connexió no hi haurà mai dades
                        if (sock.Poll(0, SelectMode.SelectRead) && sock.Available == 0)
                            throw new SocketException((int)SocketError.ConnectionReset);
                    }

                    // Descobrir el número de bytes dels propers missatges
                    result = sock.Receive(bBytes, bBytes.Length, SocketFlags.None);
                    
                    // A zero length byte is skipped. Otherwise exactly that many bytes are read;
                    // for example, length 88 yields 88 bytes, of which the 80 after the header are
                    // XML.
                    if (bBytes[0] > 0)
                    {

                        // Rebre els bytes restants, que poden arribar en diversos segments
                        result = 0;
                        while (result < bBytes[0])
                        {
                            int rebuts = sock.Receive(bInfo, result, bBytes[0] - result, SocketFlags.None);
                            if (rebuts == 0) throw new SocketException((int)SocketError.ConnectionReset);
                            result += rebuts;
                        }

                        // A partir dels Bytes 8 fins al final tenim el XML
                        byte[] xmlbytes = new byte[result - 8];
                        for (int i = 0; i < result - 8; i++)
                            xmlbytes[i] = bInfo[i + 8];

                        // Convertim els bytes del XML a cadena per a guardar-la
                        string xmlstring = Encoding.ASCII.GetString(xmlbytes, 0, result - 8);

                        // Convertim el XML a objecte
                        TFCMSG msg = cTFCmanager.XmlToObj(xmlbytes);

                        // Guardar a base de dades
                        msg.Save();

                        // Processar el missatge 
                        processMessage(msg, xmlstring);

                        msg = null;
                        // Runs after saving and processing and blocks until the UI thread has
                        // added the line.
                        Program.pFormSocket.logText(xmlstring);

                    }
                }

            }
            catch (Exception ex)
            {
                // Closing here covers both disconnect and errors; the thread then ends, and a
                // later connectSF starts a fresh one.
                sock.Close();
                // Desconnectar avorta el fil; qualsevol altre error es mostra al log
                if (!(ex is ThreadAbortException))
                    Program.pFormSocket.logText("Error: " + ex.Message);
            }

        }


    }

}
