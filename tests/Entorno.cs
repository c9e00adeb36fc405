using System.Reflection;
using System.Runtime.CompilerServices;
using Victoria;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Victoria.Tests
{
    /// <summary>
    /// Config is a singleton that reads config.txt beside the program once, so the file is
    /// written before any test touches it: the pharmacy, the Farmanager login of stubs/start and
    /// the update flag at 1.
    /// </summary>
    public static class Entorno
    {
        public const string ConfigBase = "127.0.0.1\nF20250101\n13:00,19:30\n2\nvictoria\nvictoria\n1\n";

        public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "config.txt");
        public static string ErrorLog => Path.Combine(Environment.CurrentDirectory, "errorLog.txt");

        [ModuleInitializer]
        public static void Preparar()
        {
            File.WriteAllText(ConfigPath, ConfigBase);
            _ = Config.Instance;
        }

        public static object Llamar(object objeto, string metodo, params object[] args)
        {
            return objeto.GetType().GetMethod(metodo, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(objeto, args);
        }

        public static T Campo<T>(object objeto, string campo)
        {
            return (T)objeto.GetType().GetField(campo, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(objeto);
        }
    }
}
