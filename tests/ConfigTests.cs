/*
 * Checks that Config reads the seven lines of config.txt and writes them back. In the event hours,
 * the empty entry between the commas is dropped and the bare 9 is read as 09:00, so editConfigFile
 * writes "13:00,09:00". A new instance then reads the same values again. The shared file is
 * restored at the end.
 */
using Victoria;
using Xunit;

namespace Victoria.Tests
{
    public class ConfigTests
    {
        private static Config Cargar()
        {
            // The nonPublic flag lets CreateInstance use a parameterless constructor that is not
            // public. Each call therefore builds a new Config that reads the file again, apart
            // from the Config.Instance singleton.
            return (Config)Activator.CreateInstance(typeof(Config), nonPublic: true);
        }

        [Fact]
        public void LeeLasSieteLineasYLasReescribeIgual()
        {
            try
            {
                File.WriteAllText(Entorno.ConfigPath, "servidor-farmacia\nF20240315\n13:00,,9\n1\nCONSU\nclave\n0\n");
                Config config = Cargar();

                void Comprobar(Config c)
                {
                    Assert.Equal("servidor-farmacia", c.getServerIP());
                    Assert.Equal("F20240315", c.getCliente());
                    Assert.Equal(new[] { "13:00", "09:00" }, c.getHorasEvento().Select(h => h.getHoraEventoString()));
                    Assert.Equal(Software.Nixfarma, c.getSoftware());
                    Assert.Equal("CONSU", c.getServidorUser());
                    Assert.Equal("clave", c.getServidorPW());
                    Assert.False(c.getCheckForUpdates());
                    Assert.False(c.isFirstExecution);
                }

                Comprobar(config);
                config.editConfigFile();
                Assert.Equal("servidor-farmacia\nF20240315\n13:00,09:00\n1\nCONSU\nclave\n0\n", File.ReadAllText(Entorno.ConfigPath).Replace("\r\n", "\n"));
                Comprobar(Cargar());
            }
            finally
            {
                // Writes ConfigBase back so that later tests, and any reload of the file, see the
                // shared test settings again.
                File.WriteAllText(Entorno.ConfigPath, Entorno.ConfigBase);
            }
        }
    }
}
