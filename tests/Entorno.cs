using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using MimeKit;
using Victoria;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Victoria.Tests
{
    /// <summary>
    /// Config is a singleton that reads config.txt beside the program once, so the file is
    /// written before any test touches it: the pharmacy, the Farmanager login of stubs/start and
    /// the update flag at 1. The mails arrive in the Maildir of stubs/start, and
    /// the databases that it starts live beside it.
    /// </summary>
    public static class Entorno
    {
        public const string Farmacia = "F20250101";
        public const string ConfigBase = "127.0.0.1\n" + Farmacia + "\n13:00,19:30\n2\nvictoria\nvictoria\n1\n";

        public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "config.txt");
        public static string ErrorLog => Path.Combine(Environment.CurrentDirectory, "errorLog.txt");
        public static string Stubs => Environment.GetEnvironmentVariable("VICTORIA_STUBS") ?? "/var/tmp/victoria-stubs";
        private static string Buzon => Path.Combine(Stubs, "Maildir", "new");

        [ModuleInitializer]
        public static void Preparar()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            File.WriteAllText(ConfigPath, ConfigBase);
            _ = Config.Instance;
        }

        public static object Llamar(object objeto, string metodo, params object[] args)
        {
            return objeto.GetType().GetMethod(metodo, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(objeto, args);
        }

        public static void Asignar(object objeto, string campo, object valor)
        {
            objeto.GetType().GetField(campo, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(objeto, valor);
        }

        public static object Leer(object objeto, string campo)
        {
            return objeto.GetType().GetField(campo, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(objeto);
        }

        /// <summary>
        /// A Main as its constructor leaves it, without the single-instance check, the timers and
        /// the WPF window.
        /// </summary>
        public static Main NuevoMain()
        {
            Main main = (Main)RuntimeHelpers.GetUninitializedObject(typeof(Main));
            Asignar(main, "empleados", new List<Empleado>());
            Asignar(main, "infoFacturacion", new Facturacion());
            Asignar(main, "ult_env", -1);
            return main;
        }

        /// <summary>
        /// Calls the report timer's handler twice with the current minute and the next one as
        /// event hours, so that both calls fall on an event minute.
        /// </summary>
        public static void TicksEnHoraEvento(Main main)
        {
            DateTime ahora = DateTime.Now;
            Config.Instance.setHoraEvento(0, new HoraEvento(ahora.Hour, ahora.Minute));
            Config.Instance.setHoraEvento(1, new HoraEvento(ahora.AddMinutes(1).Hour, ahora.AddMinutes(1).Minute));
            try
            {
                Llamar(main, "timerTicks", null, null);
                Llamar(main, "timerTicks", null, null);
            }
            finally
            {
                Config.Instance.setHoraEvento(0, new HoraEvento(13, 0));
                Config.Instance.setHoraEvento(1, new HoraEvento(19, 30));
            }
        }

        /// <summary>
        /// Runs one statement on a test database, its values as parameters @p0, @p1...
        /// </summary>
        public static void Ejecutar(DbConnection cnn, string sql, params object[] valores)
        {
            using DbCommand cmd = cnn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < valores.Length; i++)
            {
                DbParameter parametro = cmd.CreateParameter();
                parametro.ParameterName = "@p" + i;
                parametro.Value = valores[i];
                cmd.Parameters.Add(parametro);
            }
            cmd.ExecuteNonQuery();
        }

        public static void VaciarBuzon()
        {
            foreach (string fichero in Directory.GetFiles(Buzon))
            {
                File.Delete(fichero);
            }
        }

        public static List<MimeMessage> Correos(string asunto)
        {
            return Directory.GetFiles(Buzon).Select(f => MimeMessage.Load(f)).Where(m => m.Subject.StartsWith(asunto)).ToList();
        }
    }
}
