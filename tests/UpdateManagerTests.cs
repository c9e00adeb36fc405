using Victoria;
using Xunit;

namespace Victoria.Tests
{
    public class UpdateManagerTests
    {
        [Fact]
        public void SinServidorDeActualizacionesQuedaProblemaDeRed()
        {
            File.Delete(Entorno.ErrorLog);

            UpdateManager.Instance.checkUpdate();

            Assert.Equal(UpdateStatus.NetworkProblem, UpdateManager.Instance.updateStatus);
            Assert.Contains("Ha ocurrido un problema al conectar con el servidor FTP para la actualización", File.ReadAllText(Entorno.ErrorLog));
        }
    }
}
