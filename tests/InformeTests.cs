/*
 * Exercises the report path through Main and Data: an empty message, a send with no Nixfarma
 * server, and a timer tick outside both event times. Each test clears the error log and the
 * mailbox first, so its asserts see only what that call produced. Changes to the shared Config
 * singleton are undone in finally blocks.
 */
using Victoria;
using Xunit;

namespace Victoria.Tests
{
    /// <summary>
    /// The rules and error paths that the scheduled report rests on.
    /// </summary>
    public class InformeTests
    {
        [Fact]
        public void UnMensajeVacioNoSeEnviaYSeRegistra()
        {
            File.Delete(Entorno.ErrorLog);
            Entorno.VaciarBuzon();

            Assert.False(new Data().envia_info(""));

            Assert.Empty(Entorno.Correos(""));
            Assert.Contains("Error al realizar el envío del mensaje", File.ReadAllText(Entorno.ErrorLog));
        }

        [Fact]
        public void SinServidorNixfarmaNoHayEstudioSinoUnCorreoDeError()
        {
            // Config.Instance is shared across tests, so the finally block sets Farmanager back
            // even when an assert fails.
            Config.Instance.setSoftware(Software.Nixfarma);
            try
            {
                Entorno.VaciarBuzon();

                Assert.False((bool)Entorno.Llamar(Entorno.NuevoMain(), "enviaDatos"));

                Assert.Empty(Entorno.Correos("ESTUP - "));
                var correo = Assert.Single(Entorno.Correos("ERROR - " + Entorno.Farmacia + " - "));
                Assert.StartsWith("Error al crear el mensaje", correo.TextBody);
            }
            finally
            {
                Config.Instance.setSoftware(Software.Farmanager);
            }
        }

        [Fact]
        public void FueraDeLaHoraEventoNoEnviaYRearmaElEnvio()
        {
            // Both event times are set 30 minutes ahead, so the tick cannot match either one.
            DateTime lejos = DateTime.Now.AddMinutes(30);
            Config.Instance.setHoraEvento(0, new HoraEvento(lejos.Hour, lejos.Minute));
            Config.Instance.setHoraEvento(1, new HoraEvento(lejos.Hour, lejos.Minute));
            try
            {
                Entorno.VaciarBuzon();
                Main main = Entorno.NuevoMain();
                // Starting ult_env at 1 makes the expected -1 show that the tick reset it.
                Entorno.Asignar(main, "ult_env", 1);

                Entorno.Llamar(main, "timerTicks", null, null);

                Assert.Equal(-1, Entorno.Leer(main, "ult_env"));
                Assert.Empty(Entorno.Correos(""));
            }
            finally
            {
                // These put back 13:00 and 19:30 on the shared Config for later tests.
                Config.Instance.setHoraEvento(0, new HoraEvento(13, 0));
                Config.Instance.setHoraEvento(1, new HoraEvento(19, 30));
            }
        }
    }
}
