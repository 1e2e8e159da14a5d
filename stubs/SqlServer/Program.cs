// STAND-IN de SQL Server per a tfcSocket: no és SQL Server. Parla només el TDS que fa servir
// System.Data.SqlClient des de cDB (PRELOGIN, LOGIN7, SQL batch i RPC sp_executesql) i executa
// cada sentència sobre una base de dades SQLite, amb els paràmetres lligats pel seu nom.
// Ús: dotnet run --project stubs/SqlServer -- src/TFC.sql tfc.db [port]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

class SqlServer
{
    const string NOM = "tfcSqlServer";
    static string pConnexio;

    static void Main(string[] args)
    {
        // Crear la base de dades a partir de l'esquema si el fitxer és nou
        bool nova = !File.Exists(args[1]);
        pConnexio = "Data Source=" + args[1];
        if (nova)
            using (SqliteConnection con = new SqliteConnection(pConnexio))
            {
                con.Open();
                SqliteCommand cmd = con.CreateCommand();
                cmd.CommandText = File.ReadAllText(args[0]);
                cmd.ExecuteNonQuery();
            }

        int port = args.Length > 2 ? int.Parse(args[2]) : 1433;
        TcpListener server = new TcpListener(IPAddress.Loopback, port);
        server.Start();
        Console.WriteLine("Escoltant a 127.0.0.1:" + port);
        while (true)
        {
            TcpClient client = server.AcceptTcpClient();
            new Thread(() => serveClient(client)) { IsBackground = true }.Start();
        }
    }

    static void serveClient(TcpClient client)
    {
        using (client)
        using (SqliteConnection con = new SqliteConnection(pConnexio))
        {
            con.Open();
            NetworkStream stream = client.GetStream();
            try
            {
                while (true)
                {
                    byte tipus;
                    byte[] msg = readMessage(stream, out tipus);
                    // Any LOGIN7 is acknowledged without checking its credentials, unlike SQL
                    // Server, which authenticates the login; messages of other types get a bare
                    // DONE instead of an error.
                    if (tipus == 0x12)          // PRELOGIN: ENCRYPTION = no suportat
                        send(stream, new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                    else if (tipus == 0x10)     // LOGIN7
                        send(stream, loginAck());
                    else if (tipus == 0x01)     // SQL batch: ALL_HEADERS i la sentència
                    {
                        int ix = BitConverter.ToInt32(msg, 0);
                        send(stream, execute(con, Encoding.Unicode.GetString(msg, ix, msg.Length - ix), new List<KeyValuePair<string, object>>()));
                    }
                    else if (tipus == 0x03)     // RPC sp_executesql
                        send(stream, rpc(con, msg));
                    else
                        send(stream, done(0, 0));
                }
            }
            catch (EndOfStreamException) { }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }
    }

    // Un missatge pot ocupar diversos paquets: s'acaba al que té el bit 0x01 d'estat
    static byte[] readMessage(Stream s, out byte tipus)
    {
        MemoryStream msg = new MemoryStream();
        byte[] capcalera = new byte[8];
        do
        {
            s.ReadExactly(capcalera);
            byte[] dades = new byte[(capcalera[2] << 8 | capcalera[3]) - 8];
            s.ReadExactly(dades);
            msg.Write(dades);
        } while ((capcalera[1] & 0x01) == 0);
        tipus = capcalera[0];
        return msg.ToArray();
    }

    static void send(Stream s, byte[] dades)
    {
        byte[] paquet = new byte[8 + dades.Length];
        paquet[0] = 0x04;
        paquet[1] = 0x01;
        paquet[2] = (byte)(paquet.Length >> 8);
        paquet[3] = (byte)paquet.Length;
        paquet[6] = 1;
        dades.CopyTo(paquet, 8);
        s.Write(paquet);
    }

    static byte[] loginAck()
    {
        MemoryStream m = new MemoryStream();
        BinaryWriter w = new BinaryWriter(m);
        // ENVCHANGE: collation
        w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05, 0x09, 0x04, 0xD0, 0x00, 0x34, 0x00 });
        // LOGINACK: interfície, versió TDS 7.4, nom i versió del programa
        w.Write((byte)0xAD);
        w.Write((short)(1 + 4 + 1 + NOM.Length * 2 + 4));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        w.Write((byte)NOM.Length);
        w.Write(Encoding.Unicode.GetBytes(NOM));
        w.Write(new byte[] { 1, 0, 0, 0 });
        w.Write(done(0, 0));
        return m.ToArray();
    }

    static byte[] done(short estat, long files)
    {
        MemoryStream m = new MemoryStream();
        BinaryWriter w = new BinaryWriter(m);
        w.Write((byte)0xFD);
        w.Write(estat);
        w.Write((short)0);
        w.Write(files);
        return m.ToArray();
    }

    // ALL_HEADERS, FF FF 0A 00 (sp_executesql), opcions; després els paràmetres NVARCHAR:
    // la sentència, les declaracions i els valors amb nom
    static byte[] rpc(SqliteConnection con, byte[] msg)
    {
        int ix = BitConverter.ToInt32(msg, 0) + 4 + 2;
        List<KeyValuePair<string, object>> parametres = new List<KeyValuePair<string, object>>();
        while (ix < msg.Length)
        {
            string nom = Encoding.Unicode.GetString(msg, ix + 1, msg[ix] * 2);
            ix += 1 + msg[ix] * 2 + 1;
            if (msg[ix] != 0xE7)
                throw new NotSupportedException("Tipus de paràmetre 0x" + msg[ix].ToString("X2"));
            ix += 1 + 2 + 5;
            int mida = BitConverter.ToUInt16(msg, ix);
            ix += 2;
            object valor = null;
            if (mida != 0xFFFF)
            {
                valor = Encoding.Unicode.GetString(msg, ix, mida);
                ix += mida;
            }
            parametres.Add(new KeyValuePair<string, object>(nom, valor));
        }
        string sql = (string)parametres[0].Value;
        // The second parameter, the declarations, is skipped and values are bound by name as text,
        // so declared types are ignored, unlike sp_executesql in SQL Server.
        return execute(con, sql, parametres.GetRange(2, parametres.Count - 2));
    }

    static byte[] execute(SqliteConnection con, string sql, List<KeyValuePair<string, object>> parametres)
    {
        StringBuilder linia = new StringBuilder(sql);
        SqliteCommand cmd = con.CreateCommand();
        cmd.CommandText = sql;
        foreach (KeyValuePair<string, object> p in parametres)
        {
            cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
            linia.Append(" | " + p.Key + "=" + (p.Value ?? "NULL"));
        }
        try
        {
            // Every statement runs through ExecuteNonQuery and only a DONE with a row count goes
            // back, so a SELECT returns no rows here, unlike SQL Server, which sends the result
            // set.
            int files = cmd.ExecuteNonQuery();
            Console.WriteLine(linia + " | " + files + " fila(es)");
            return done(0x10, files);
        }
        catch (SqliteException ex)
        {
            Console.WriteLine(linia + " | Error: " + ex.Message);
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            w.Write((byte)0xAA);
            w.Write((short)(4 + 1 + 1 + 2 + ex.Message.Length * 2 + 1 + NOM.Length * 2 + 1 + 4));
            // The error number sent is SQLite's error code with a fixed severity of 16, not SQL
            // Server's own error numbers.
            w.Write(ex.SqliteErrorCode);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((short)ex.Message.Length);
            w.Write(Encoding.Unicode.GetBytes(ex.Message));
            w.Write((byte)NOM.Length);
            w.Write(Encoding.Unicode.GetBytes(NOM));
            w.Write((byte)0);
            w.Write(0);
            w.Write(done(0x02, 0));
            return m.ToArray();
        }
    }
}
