using Microsoft.Data.Sqlite;
using Victoria;
using Xunit;

namespace Victoria.Tests
{
    /// <summary>
    /// The scheduled report from the Farmatic database, on the SQL Server stand-in of stubs/start
    /// (stubs/sqlserver, over the SQLite file farmatic.db).
    /// </summary>
    public class FarmaticTests
    {
        private static void Articulo(SqliteConnection cnn, int id, string nombre, int estupefaciente, double pvp, double puc, int stock)
        {
            Entorno.Ejecutar(cnn, "INSERT INTO Articu (IdArticu, Descripcion, Laboratorio, Estupefaciente, StockActual, StockMinimo, Pvp, Puc) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                id, nombre, "LAB", estupefaciente, stock, 0, pvp, puc);
        }

        private static void Venta(SqliteConnection cnn, int venta, int vendedor, DateTime fecha, params (int articulo, int cantidad, double pvp, double descuento, string aportacion)[] lineas)
        {
            Entorno.Ejecutar(cnn, "INSERT INTO Venta (IdVenta, FechaHora, Ejercicio, Mes, XVend_IdVendedor, TotalVenta) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                venta, fecha.ToString("yyyy-MM-dd HH:mm:ss"), fecha.Year, fecha.Month, vendedor, lineas.Sum(l => l.cantidad * l.pvp - l.descuento));
            foreach (var l in lineas)
            {
                Entorno.Ejecutar(cnn, "INSERT INTO LineaVenta (IdVenta, Codigo, Cantidad, PVP, DescuentoLinea, TipoAportacion) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                    venta, l.articulo, l.cantidad, l.pvp, l.descuento, l.aportacion);
            }
        }

        private static void Preparar()
        {
            using SqliteConnection cnn = new SqliteConnection("Data Source=" + Path.Combine(Entorno.Stubs, "farmatic.db") + ";Pooling=False");
            cnn.Open();
            foreach (string tabla in new[] { "Articu", "ArticuRowa", "Vendedor", "Venta", "LineaVenta", "Historico" })
            {
                Entorno.Ejecutar(cnn, "DELETE FROM " + tabla);
            }

            DateTime hoy = DateTime.Today.AddHours(9);
            // Yesterday, or tomorrow on the 1st, so the sale stays in this month without being
            // today.
            DateTime otroDiaDelMes = hoy.Day > 1 ? hoy.AddDays(-1) : hoy.AddDays(1);

            Entorno.Ejecutar(cnn, "INSERT INTO Vendedor (IDVENDEDOR, NOMBRE) VALUES (@p0, @p1), (@p2, @p3)", 1, "ANA", 2, "LUIS");
            Articulo(cnn, 201, "MORFINA 10MG", 1, 10, 6, 4);
            Articulo(cnn, 202, "FENTANILO 25MCG", 1, 20, 12, 5);
            Articulo(cnn, 203, "IBUPROFENO 600", 0, 3, 4, 10);
            Articulo(cnn, 204, "PARACETAMOL 1G", 0, 2, 1.9, 8);
            Articulo(cnn, 205, "OMEPRAZOL 20MG", 0, 5, 3, -2);
            Articulo(cnn, 206, "SUERO FISIOLOGICO", 0, 1.5, 0.5, 0);
            // Robot stock 6 + 2 = 8 against pharmacy stock 4 + 5 = 9, and morfina's 6 > 4 is the
            // one descuadre.
            Entorno.Ejecutar(cnn, "INSERT INTO ArticuRowa (IdArticu, stock) VALUES (@p0, @p1), (@p2, @p3)", 201, 6, 202, 2);
            // Luis's history row, with a variation of -3, shows as "LUIS : 1.00 - 3" under
            // Variaciones de Stock.
            Entorno.Ejecutar(cnn, "INSERT INTO Historico (IdArticu, XVend_IdVendedor, Fecha, Motivo, Variacion) VALUES (@p0, @p1, @p2, @p3, @p4)", 201, 2, hoy.ToString("yyyy-MM-dd HH:mm:ss"), 1, -3);

            // Today: Ana sells two tickets, one with a line discount, Luis one, and cancels another.
            Venta(cnn, 1, 1, hoy, (201, 1, 10, 0, "SS"), (204, 5, 2, 0.5, ""));
            Venta(cnn, 2, 1, hoy, (203, 1, 3, 0, ""), (206, 1, 1.5, 0, ""));
            Venta(cnn, 3, 2, hoy, (202, 2, 20, 0, "SS"));
            // The ticket of -1 unit is the cancelled one, 10 € for Luis.
            Venta(cnn, 4, 2, hoy, (201, -1, 10, 0, "SS"));
            // Earlier in this month, in the same month last year, earlier this year and last year.
            Venta(cnn, 5, 1, otroDiaDelMes, (204, 2, 2, 0, ""));
            Venta(cnn, 6, 2, new DateTime(hoy.Year - 1, hoy.Month, 1, 9, 0, 0), (204, 2, 2, 0, ""));
            if (hoy.Month > 1)
            {
                Venta(cnn, 7, 1, new DateTime(hoy.Year, 1, 2, 9, 0, 0), (203, 1, 3, 0, ""));
            }
            // Sales 5 to 8 fill the other periods. In January sale 7 is skipped, because sale 5
            // already falls in this year.
            Venta(cnn, 8, 2, new DateTime(hoy.Year - 1, 1, 1, 9, 0, 0), (202, 1, 20, 0, "SS"));
        }

        [Fact]
        public void EnHoraEventoEnviaUnEstudioConLosDatosDeLaFarmacia()
        {
            Preparar();
            Config.Instance.setSoftware(Software.Farmatic);
            Config.Instance.setServidorUser("sa");
            try
            {
                Entorno.VaciarBuzon();

                // Both handler calls fall on an event minute, yet exactly one mail is expected
                // below.
                Entorno.TicksEnHoraEvento(Entorno.NuevoMain());

                var correo = Assert.Single(Entorno.Correos("ESTUP - "));
                string cuerpo = correo.TextBody.Replace("\r\n", "\n");
                Assert.Contains("Total estupefacientes en el robot: 8\nTotal estupefacientes en farmacia: 9\nStock Robot > Stock Farmacia: 1\n", cuerpo);
                Assert.Contains("-MORFINA 10MG(201): Hay 6 en el robot y 4 en total.\n\n-FENTANILO 25MCG(202): Hay 2 en el robot y 5 en total.\n\n</estudioRobotDetalle>", cuerpo);
                Assert.Contains("Descuadres:\n\n-MORFINA 10MG(201): Hay 6 en el robot y 4 en total.\n</estudioRobotDetalle2>", cuerpo);
                Assert.Contains("<estudioStockDetalle>IBUPROFENO 600 - 203\n</estudioStockDetalle>", cuerpo);
                Assert.Contains("<estudioStockDetalle2>PARACETAMOL 1G - 204\n</estudioStockDetalle2>", cuerpo);
                Assert.Contains("<estudioStockDetalle3>OMEPRAZOL 20MG - 205\n</estudioStockDetalle3>", cuerpo);
                Assert.Contains("<estudioStockDetalle4>SUERO FISIOLOGICO - 206\n</estudioStockDetalle4>", cuerpo);
                Assert.Contains("<estudioEmpleadosDetalle>Tickets anulados\nLUIS : 10.00€ - 1\n\nVariaciones de Stock\nLUIS : 1.00 - 3\n", cuerpo);
                // Billing today: 54 € in 4 tickets, cost 38 €.
                Assert.Contains("- 54.00€\n- 0.50€ descuentos\n- 13.50€ / ticket medio\n- 29.63% margen medio\n- 9 unidades\n- 4 operaciones\n- 1.50 líneas / operación\n- 22.22% receta (2)\n- 77.78% libre (7)\n- 0.00% margen venta libre\n- 3.50€ venta libre / ticket", cuerpo);
                // Lines sell 10 + 10 + 3 + 1.50 + 40 - 10 = 54.50, less the 0.50 discount, for 54
                // €. The cost is 6 + 9.50 + 4 + 0.50 + 24 - 6 = 38, giving a margin of 16 / 54 =
                // 29.63%. Free lines sell 9.50 + 3 + 1.50 = 14 at a cost of 14, giving 0.00%, and
                // 14 / 4 = 3.50 € per ticket. Ana sells 24 € at a cost of 20, giving 16.67%, and
                // her units read 1/7.
                Assert.Contains("Empleados\nLUIS : 30.00€\nANA : 24.00€\n\nDescuentos\nANA : 0.50€\nLUIS : 0.00€\n\nTicket medio - operaciones - unidades\nLUIS : 15.00€ - 2 - 1/0\nANA : 12.00€ - 2 - 1/7\n\nMargen medio\nLUIS : 40.00%\nANA : 16.67%\n", cuerpo);
                Assert.DoesNotContain("No hay datos", cuerpo);
            }
            finally
            {
                // Puts back the software and user from ConfigBase so that later tests query
                // Farmanager again.
                Config.Instance.setSoftware(Software.Farmanager);
                Config.Instance.setServidorUser("victoria");
            }
        }

        /// <summary>
        /// A sale today by a seller with no row in Vendedor: the report is still sent, with the
        /// known sellers' figures.
        /// </summary>
        [Fact]
        public void ConUnVendedorDesconocidoEnviaElEstudio()
        {
            Preparar();
            using (SqliteConnection cnn = new SqliteConnection("Data Source=" + Path.Combine(Entorno.Stubs, "farmatic.db") + ";Pooling=False"))
            {
                cnn.Open();
                // Seller 9 has no row in Vendedor. The assertion below checks that Ana's and
                // Luis's totals are unchanged.
                Venta(cnn, 9, 9, DateTime.Today.AddHours(9), (203, 1, 3, 0, ""));
            }
            Config.Instance.setSoftware(Software.Farmatic);
            Config.Instance.setServidorUser("sa");
            try
            {
                Entorno.VaciarBuzon();

                Entorno.TicksEnHoraEvento(Entorno.NuevoMain());

                string cuerpo = Assert.Single(Entorno.Correos("ESTUP - ")).TextBody.Replace("\r\n", "\n");
                Assert.Contains("Empleados\nLUIS : 30.00€\nANA : 24.00€\n\n", cuerpo);
            }
            finally
            {
                // Restores the shared Config even when an assertion fails, so the Farmanager tests
                // still read their own database.
                Config.Instance.setSoftware(Software.Farmanager);
                Config.Instance.setServidorUser("victoria");
            }
        }
    }
}
