// STAND-IN del serial forwarder i dels seus motes per a tfcSocket: no és el forwarder real.
// Envia cada línia del fitxer (un TFCMSG per línia) com un paquet per segon, mostra els paquets
// que rep i el mote adreçat respon MSG_DO_ACTION_1/2 amb MSG_DONE_ACTION_1/2.
// Ús: dotnet run --project stubs/SerialForwarder -- 9002 stubs/SerialForwarder/lectures.txt
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

class SerialForwarder
{
    // Capçalera tal com la posa cTFCmanager.sendPending
    static readonly byte[] pCapcalera = { 0x00, 0xff, 0xff, 0x00, 0x00, 0x50, 0x00, 0x21 };

    static void Main(string[] args)
    {
        TcpListener server = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        server.Start();
        Console.WriteLine("Escoltant a 127.0.0.1:" + args[0]);
        while (true)
        {
            using (TcpClient client = server.AcceptTcpClient())
            {
                Console.WriteLine("Client connectat");
                NetworkStream stream = client.GetStream();
                Thread lector = new Thread(() => llegir(stream));
                try
                {
                    // Salutació de 2 bytes, que el client retorna
                    stream.Write(new byte[] { (byte)'U', (byte)' ' });
                    stream.ReadExactly(new byte[2]);
                    lector.Start();
                    foreach (string linia in File.ReadLines(args[1]))
                    {
                        enviar(stream, linia);
                        Thread.Sleep(1000);
                    }
                    lector.Join();
                }
                catch (IOException) { }
                Console.WriteLine("Connexió tancada");
            }
        }
    }

    static void enviar(NetworkStream stream, string xml)
    {
        byte[] dades = Encoding.ASCII.GetBytes(xml);
        byte[] paquet = new byte[1 + 8 + dades.Length];
        paquet[0] = (byte)(8 + dades.Length);
        pCapcalera.CopyTo(paquet, 1);
        dades.CopyTo(paquet, 9);
        lock (pCapcalera)
            stream.Write(paquet);
        Console.WriteLine("Enviat: " + xml);
    }

    // Llegeix els paquets del client fins que tanca la connexió
    static void llegir(NetworkStream stream)
    {
        byte[] mida = new byte[1];
        try
        {
            while (stream.Read(mida, 0, 1) == 1)
            {
                byte[] paquet = new byte[mida[0]];
                stream.ReadExactly(paquet);
                int fi = Array.IndexOf(paquet, (byte)0, 8);
                string xml = Encoding.ASCII.GetString(paquet, 8, (fi < 0 ? paquet.Length : fi) - 8);
                Console.WriteLine("Rebut " + mida[0] + " bytes [" + BitConverter.ToString(paquet, 0, 8) + "]: " + xml);

                XmlDocument doc = new XmlDocument();
                try
                {
                    doc.LoadXml(xml);
                }
                catch (XmlException ex)
                {
                    Console.WriteLine("Error: XML mal format: " + ex.Message);
                    continue;
                }
                int tipus = int.Parse(doc.SelectSingleNode("/TFCMSG/Type").InnerText);
                if (tipus == 2005 || tipus == 2007)
                    enviar(stream, "<TFCMSG><From>" + doc.SelectSingleNode("/TFCMSG/To").InnerText +
                        "</From><To>" + doc.SelectSingleNode("/TFCMSG/From").InnerText +
                        "</To><Type>" + (tipus + 1) + "</Type><Data>" + doc.SelectSingleNode("/TFCMSG/Data").InnerText +
                        "</Data></TFCMSG>");
            }
        }
        catch (Exception) { }
    }
}
