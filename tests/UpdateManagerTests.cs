using Victoria;
using Xunit;

namespace Victoria.Tests
{
    public class UpdateManagerTests
    {
        [Fact]
        public void SinServidorDeActualizacionesQuedaProblemaDeRedYSeAvisa()
        {
            File.Delete(Entorno.ErrorLog);
            Entorno.VaciarBuzon();

            UpdateManager.Instance.checkUpdate();

            Assert.Equal(UpdateStatus.NetworkProblem, UpdateManager.Instance.updateStatus);
            Assert.Contains("Ha ocurrido un problema al conectar con el servidor FTP para la actualización", File.ReadAllText(Entorno.ErrorLog));
            var correo = Assert.Single(Entorno.Correos("ERROR - " + Entorno.Farmacia + " - "));
            Assert.Equal("Ha ocurrido un problema al conectar con el servidor FTP para la actualización", correo.TextBody);
        }

        /// <summary>
        /// The update server of stubs/start serves an appcast older than the program: the check
        /// reads it and ends with no update, no log line and no mail. The status is the singleton's,
        /// so it starts from NoUpdate as in a new process.
        /// </summary>
        [Fact]
        public void ConVersionAntiguaEnElServidorNoHayActualizacion()
        {
            string appcast = Path.Combine(Entorno.Stubs, "ftp", Environment.Is64BitProcess ? "VictoriaUpdaterx64.xml" : "VictoriaUpdaterx86.xml");
            File.WriteAllText(appcast, "<item><version>0.0.0.1</version><url>ftp://ftp.updates.example:21/Victoria.exe</url></item>");
            File.Delete(Entorno.ErrorLog);
            Entorno.VaciarBuzon();
            UpdateManager.Instance.updateStatus = UpdateStatus.NoUpdate;
            try
            {
                UpdateManager.Instance.checkUpdate();
            }
            finally
            {
                File.Delete(appcast);
            }

            Assert.Equal(UpdateStatus.NoUpdate, UpdateManager.Instance.updateStatus);
            Assert.False(File.Exists(Entorno.ErrorLog));
            Assert.Empty(Entorno.Correos(""));
        }
    }
}
