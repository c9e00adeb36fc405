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
    }
}
