// Stand-in for Farmatic's SQL Server, which cannot run here: it listens on 127.0.0.1:1433, speaks
// just enough TDS 7.4 for System.Data.SqlClient (PRELOGIN without encryption, LOGIN7 accepted as
// it comes, SQL batches) and runs every batch on the SQLite database whose file it is given:
//     dotnet run --project stubs/sqlserver -- /path/farmatic.db
// The T-SQL of src/Robot.cs, src/Stock.cs and src/Main.EmpleadosFarmatic.cs runs with the least
// translation: DAY(), MONTH() and YEAR() as SQLite functions, CONVERT(VARCHAR(10), x, 105) as
// strftime dd-mm-yyyy, a quoted whole number as a number, and INFORMATION_SCHEMA.TABLES from
// sqlite_master.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

string baseDatos = args[0];
TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 1433);
listener.Start();
Console.WriteLine("SQL Server stand-in on " + listener.LocalEndpoint + ", database " + baseDatos);
while (true)
{
    TcpClient cliente = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Sesion.Atender(cliente, baseDatos));
}

static class Sesion
{
    private const byte Respuesta = 0x04;

    public static void Atender(TcpClient cliente, string baseDatos)
    {
        using (cliente)
        using (NetworkStream red = cliente.GetStream())
        using (SqliteConnection cnn = Abrir(baseDatos))
        {
            try
            {
                while (true)
                {
                    (byte tipo, byte[] datos) = Leer(red);
                    // Any other message type, such as an RPC request or an attention, is read and
                    // dropped with no reply, whereas SQL Server answers it. SqlClient sends a
                    // command that has parameters as an RPC request, so such a command would wait
                    // on this stub until it times out.
                    switch (tipo)
                    {
                        case 0x12:
                            Enviar(red, PreLogin());
                            break;
                        case 0x10:
                            // Every LOGIN7 is accepted: the user, password and database in it are
                            // never read. SQL Server rejects a wrong login.
                            Enviar(red, LoginAck());
                            break;
                        case 0x01:
                            int cabeceras = BitConverter.ToInt32(datos, 0);
                            Enviar(red, Ejecutar(cnn, Encoding.Unicode.GetString(datos, cabeceras, datos.Length - cabeceras)));
                            break;
                    }
                }
            }
            catch (EndOfStreamException)
            {
            }
            catch (IOException)
            {
            }
        }
    }

    private static SqliteConnection Abrir(string baseDatos)
    {
        SqliteConnection cnn = new SqliteConnection("Data Source=" + baseDatos + ";Pooling=False");
        cnn.Open();
        cnn.CreateFunction("DAY", (string fecha) => fecha == null ? (int?)null : Fecha(fecha).Day);
        cnn.CreateFunction("MONTH", (string fecha) => fecha == null ? (int?)null : Fecha(fecha).Month);
        cnn.CreateFunction("YEAR", (string fecha) => fecha == null ? (int?)null : Fecha(fecha).Year);
        return cnn;
    }

    private static DateTime Fecha(string fecha)
    {
        return DateTime.Parse(fecha, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One message: the packets up to the one whose status marks the end of the message.
    /// </summary>
    private static (byte, byte[]) Leer(Stream red)
    {
        MemoryStream datos = new MemoryStream();
        byte[] cabecera = new byte[8];
        byte tipo;
        do
        {
            red.ReadExactly(cabecera);
            tipo = cabecera[0];
            byte[] trozo = new byte[(cabecera[2] << 8 | cabecera[3]) - 8];
            red.ReadExactly(trozo);
            datos.Write(trozo);
        } while ((cabecera[1] & 0x01) == 0);
        return (tipo, datos.ToArray());
    }

    private static void Enviar(Stream red, byte[] datos)
    {
        const int maximo = 4096 - 8;
        byte paquete = 1;
        int inicio = 0;
        do
        {
            int largo = Math.Min(maximo, datos.Length - inicio);
            bool ultimo = inicio + largo >= datos.Length;
            byte[] cabecera = { Respuesta, (byte)(ultimo ? 1 : 0), (byte)((largo + 8) >> 8), (byte)(largo + 8), 0, 0, paquete++, 0 };
            red.Write(cabecera);
            red.Write(datos, inicio, largo);
            inicio += largo;
        } while (inicio < datos.Length);
        red.Flush();
    }

    private static byte[] PreLogin()
    {
        // VERSION, ENCRYPTION (0x02: not supported), INSTOPT, THREADID and MARS, then their data.
        byte[][] opciones = { new byte[] { 15, 0, 7, 208, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        MemoryStream ms = new MemoryStream();
        int desplazamiento = opciones.Length * 5 + 1;
        for (int i = 0; i < opciones.Length; i++)
        {
            ms.Write(new byte[] { (byte)i, (byte)(desplazamiento >> 8), (byte)desplazamiento, 0, (byte)opciones[i].Length });
            desplazamiento += opciones[i].Length;
        }
        ms.WriteByte(0xFF);
        foreach (byte[] opcion in opciones)
        {
            ms.Write(opcion);
        }
        return ms.ToArray();
    }

    private static byte[] LoginAck()
    {
        byte[] programa = Encoding.Unicode.GetBytes("SQLite");
        BinaryWriter w = new BinaryWriter(new MemoryStream());
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + 1 + programa.Length + 4));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        w.Write((byte)(programa.Length / 2));
        w.Write(programa);
        w.Write(new byte[] { 15, 0, 7, 208 });
        Done(w, 0, 0, 0);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    private static void Done(BinaryWriter w, ushort estado, ushort comando, long filas)
    {
        w.Write((byte)0xFD);
        w.Write(estado);
        w.Write(comando);
        w.Write(filas);
    }

    /// <summary>
    /// The least translation of T-SQL that SQLite does not read as SQL Server does.
    /// </summary>
    private static string Traducir(string sql)
    {
        sql = Regex.Replace(sql, @"CONVERT\s*\(\s*VARCHAR\s*\(\s*10\s*\)\s*,\s*([\w.]+)\s*,\s*105\s*\)", "strftime('%d-%m-%Y', $1)", RegexOptions.IgnoreCase);
        // Every quoted whole number loses its quotes, even where it was meant as a string literal,
        // so '007' reaches SQLite as the number 7. SQL Server keeps such a literal as text.
        sql = Regex.Replace(sql, @"'(-?\d+)'", "$1");
        sql = Regex.Replace(sql, @"INFORMATION_SCHEMA\.TABLES", "(SELECT 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME FROM sqlite_master WHERE type = 'table')", RegexOptions.IgnoreCase);
        return sql;
    }

    private static byte[] Ejecutar(SqliteConnection cnn, string sql)
    {
        BinaryWriter w = new BinaryWriter(new MemoryStream());
        try
        {
            using SqliteCommand cmd = new SqliteCommand(Traducir(sql), cnn);
            using SqliteDataReader reader = cmd.ExecuteReader();
            if (reader.FieldCount == 0)
            {
                Done(w, 0x0010, 0x00C1, reader.RecordsAffected);
            }
            else
            {
                List<object[]> filas = new List<object[]>();
                while (reader.Read())
                {
                    object[] fila = new object[reader.FieldCount];
                    reader.GetValues(fila);
                    filas.Add(fila);
                }
                Resultado(w, Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray(), filas);
            }
        }
        catch (SqliteException ex)
        {
            Error(w, ex.Message);
        }
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    /// <summary>
    /// COLMETADATA, a ROW per row and DONE. A column holding any text is NVARCHAR, else one
    /// holding any real is FLTN, else INTN.
    /// </summary>
    private static void Resultado(BinaryWriter w, string[] nombres, List<object[]> filas)
    {
        char[] tipos = new char[nombres.Length];
        w.Write((byte)0x81);
        w.Write((ushort)nombres.Length);
        for (int c = 0; c < nombres.Length; c++)
        {
            tipos[c] = filas.Any(f => f[c] is string) ? 'T' : filas.Any(f => f[c] is double) ? 'R' : 'I';
            w.Write(0);
            w.Write((ushort)0x0001);
            w.Write(tipos[c] == 'T' ? new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 } : new byte[] { (byte)(tipos[c] == 'R' ? 0x6D : 0x26), 8 });
            w.Write((byte)nombres[c].Length);
            w.Write(Encoding.Unicode.GetBytes(nombres[c]));
        }
        foreach (object[] fila in filas)
        {
            w.Write((byte)0xD1);
            for (int c = 0; c < fila.Length; c++)
            {
                object valor = fila[c];
                if (tipos[c] == 'T')
                {
                    byte[] texto = Encoding.Unicode.GetBytes(Convert.ToString(valor, CultureInfo.InvariantCulture));
                    w.Write(valor is DBNull ? (ushort)0xFFFF : (ushort)texto.Length);
                    if (!(valor is DBNull))
                    {
                        w.Write(texto);
                    }
                }
                else if (valor is DBNull)
                {
                    w.Write((byte)0);
                }
                else
                {
                    w.Write((byte)8);
                    if (tipos[c] == 'R')
                    {
                        w.Write(Convert.ToDouble(valor));
                    }
                    else
                    {
                        w.Write(Convert.ToInt64(valor));
                    }
                }
            }
        }
        Done(w, 0x0010, 0x00C1, filas.Count);
    }

    private static void Error(BinaryWriter w, string mensaje)
    {
        byte[] texto = Encoding.Unicode.GetBytes(mensaje);
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + texto.Length + 1 + 1 + 4));
        // Every SQLite failure comes back as error 50000, state 1, severity 16, carrying SQLite's
        // message. SQL Server sends the number of the error that actually occurred.
        w.Write(50000);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)(texto.Length / 2));
        w.Write(texto);
        w.Write((byte)0);
        w.Write((byte)0);
        w.Write(0);
        Done(w, 0x0002, 0x00C1, 0);
    }
}
