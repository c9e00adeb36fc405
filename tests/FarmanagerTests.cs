/*
 * Fills the Farmanager MariaDB database with fixed articles, robot stock, employees, incidents and
 * tickets, then runs the report timer twice through a Main built without its constructor. It
 * checks the figures in the single mail that arrives against what those rows give. Preparar
 * empties every table it fills before inserting, so each test starts from the same data. The
 * second test then alters a few rows before the timer runs.
 */
using MySql.Data.MySqlClient;
using Victoria;
using Xunit;

namespace Victoria.Tests
{
    /// <summary>
    /// The scheduled report from the Farmanager database (MariaDB of stubs/start), mailed to the
    /// mail stand-in.
    /// </summary>
    public class FarmanagerTests
    {
        /// <summary>
        /// Each article gets its main code in ges103 and its pharmacy stock in ges106. Price
        /// against cost decides the margin lists: 3 against 4 is negative, and 2 against 1.9 is 5%,
        /// under 10%.
        /// </summary>
        private static void Articulo(MySqlConnection cnn, int id, string nombre, int dispensacion, decimal pvp, decimal pcm, string codigo, int stock)
        {
            Entorno.Ejecutar(cnn, "INSERT INTO ges101 (idarticulo, cnombre, ndispensacion, lcontrolstock, bpvp1, bpcm) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", id, nombre, dispensacion, 1, pvp, pcm);
            Entorno.Ejecutar(cnn, "INSERT INTO ges103 (idarticulo, ccodigo, lprincipal) VALUES (@p0, @p1, @p2)", id, codigo, 1);
            Entorno.Ejecutar(cnn, "INSERT INTO ges106 (idarticulo, ccodigo, istock) VALUES (@p0, @p1, @p2)", id, codigo, stock);
        }

        /// <summary>
        /// The ticket amount in ges301 is the sum of units times price, before the discount, which
        /// is stored apart. A line with lfinanciado 1 counts as prescription units (receta) in the
        /// report, and 0 as free sale (libre).
        /// </summary>
        private static void Venta(MySqlConnection cnn, int operacion, int empleado, DateTime fecha, decimal descuento, params (int articulo, int unidades, decimal pvp, int financiado)[] lineas)
        {
            Entorno.Ejecutar(cnn, "INSERT INTO ges301 (idoperacion, tfechahora, idempleado, ntipo, bimporte, bdescuento) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                operacion, fecha, empleado, 1, lineas.Sum(l => l.unidades * l.pvp), descuento);
            foreach (var l in lineas)
            {
                Entorno.Ejecutar(cnn, "INSERT INTO ges302 (idoperacion, idarticulo, iunidades, bpvp, bdtolinea, lfinanciado) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                    operacion, l.articulo, l.unidades, l.pvp, 0m, l.financiado);
            }
        }

        private static void Preparar()
        {
            using MySqlConnection cnn = new MySqlConnection("Server=127.0.0.1;Port=3306;UID=victoria;password=victoria;database=gesql;");
            cnn.Open();
            foreach (string tabla in new[] { "ges101", "ges103", "ges106", "gesstockrobot", "empleado", "ges301", "ges302", "ges501", "faltas" })
            {
                Entorno.Ejecutar(cnn, "DELETE FROM " + tabla);
            }

            // All sales are at 9:00. otroDiaDelMes is yesterday, or tomorrow on the 1st, so it
            // stays in this month without being today.
            DateTime hoy = DateTime.Today.AddHours(9);
            DateTime otroDiaDelMes = hoy.Day > 1 ? hoy.AddDays(-1) : hoy.AddDays(1);
            DateTime mesAnyoAnterior = new DateTime(hoy.Year - 1, hoy.Month, 1, 9, 0, 0);

            Entorno.Ejecutar(cnn, "INSERT INTO empleado (id, cempleado, cnombre) VALUES (@p0, @p1, @p2), (@p3, @p4, @p5)", 1, "ANA", "Ana", 2, "LUIS", "Luis");
            Articulo(cnn, 101, "MORFINA 10MG", 5, 10m, 6m, "8470006543217", 4);
            Articulo(cnn, 102, "FENTANILO 25MCG", 5, 20m, 12m, "8470001234569", 5);
            Articulo(cnn, 103, "IBUPROFENO 600", 0, 3m, 4m, "8470007777770", 10);
            Articulo(cnn, 104, "PARACETAMOL 1G", 0, 2m, 1.9m, "8470008888881", 8);
            Articulo(cnn, 105, "OMEPRAZOL 20MG", 0, 5m, 3m, "8470009999992", -2);
            Articulo(cnn, 106, "SUERO FISIOLOGICO", 0, 0.1m, 0.05m, "8470001000007", 0);
            // Robot stock 6 + 2 gives the total of 8, and pharmacy stock 4 + 5 gives 9. Only
            // morfina has more in the robot than in total (6 > 4), which makes it the one
            // descuadre.
            Entorno.Ejecutar(cnn, "INSERT INTO gesstockrobot (idarticulo, ccodigo, istock) VALUES (@p0, @p1, @p2), (@p3, @p4, @p5)", 101, "8470006543217", 6, 102, "8470001234569", 2);
            Entorno.Ejecutar(cnn, "INSERT INTO faltas (idarticulo, dfecha, stock) VALUES (@p0, @p1, @p2)", 105, hoy, 0);
            // Luis's incident, with a quantity of -3, shows as "LUIS : 1.00 - 3" under Variaciones
            // de Stock. The faltas row above puts omeprazol in the minimum-stock list.
            Entorno.Ejecutar(cnn, "INSERT INTO ges501 (idempleado, tfechahora, iincidencia, icantidad) VALUES (@p0, @p1, @p2, @p3)", 2, hoy, 1, -3);

            // Today: Ana sells two tickets, Luis one, and cancels another.
            Venta(cnn, 1, 1, hoy, 0.5m, (101, 1, 10m, 1), (104, 5, 2m, 0));
            Venta(cnn, 2, 1, hoy, 0m, (103, 1, 3m, 0));
            Venta(cnn, 3, 2, hoy, 0m, (102, 2, 20m, 1));
            // The ticket of -1 unit is the cancelled one, so Tickets anulados shows 10 € for Luis.
            Venta(cnn, 4, 2, hoy, 0m, (101, -1, 10m, 1));
            // Earlier in this month, in the same month last year, earlier this year and last year.
            Venta(cnn, 5, 1, otroDiaDelMes, 0m, (106, 400, 0.1m, 0));
            Venta(cnn, 6, 2, mesAnyoAnterior, 0m, (104, 2, 2m, 0));
            if (hoy.Month > 1)
            {
                Venta(cnn, 7, 1, new DateTime(hoy.Year, 1, 2, 9, 0, 0), 0m, (103, 1, 3m, 0));
            }
            // Sales 5 to 8 give data to this month, the same month last year, this year and last
            // year, so no period prints "No hay datos". In January sale 7 is skipped, and sale 5
            // already falls in this year.
            Venta(cnn, 8, 2, new DateTime(hoy.Year - 1, 1, 1, 9, 0, 0), 0m, (102, 1, 20m, 1));
        }

        [Fact]
        public void EnHoraEventoEnviaUnEstudioConLosDatosDeLaFarmacia()
        {
            Preparar();
            Entorno.VaciarBuzon();

            // Both handler calls fall on an event minute, yet exactly one mail is expected below.
            Entorno.TicksEnHoraEvento(Entorno.NuevoMain());

            var correo = Assert.Single(Entorno.Correos("ESTUP - "));
            Assert.Matches(@"^ESTUP - " + Entorno.Farmacia + " - " + DateTime.Now.ToString("dd-MM-yyyy") + @" \d\d:\d\d:\d\d$", correo.Subject);
            string cuerpo = correo.TextBody.Replace("\r\n", "\n");

            // Robot
            Assert.Contains("Total estupefacientes en el robot: 8\nTotal estupefacientes en farmacia: 9\nStock Robot > Stock Farmacia: 1\n", cuerpo);
            // Articles show the six characters after the first six of their code, so 8470006543217
            // gives 654321.
            Assert.Contains("-MORFINA 10MG(654321): Hay 6 en el robot y 4 en total.\n\n-FENTANILO 25MCG(123456): Hay 2 en el robot y 5 en total.\n\n</estudioRobotDetalle>", cuerpo);
            Assert.Contains("<estudioRobotDetalle2>\nDescuadres:\n\n-MORFINA 10MG(654321): Hay 6 en el robot y 4 en total.\n</estudioRobotDetalle2>", cuerpo);
            // Stock
            Assert.Contains("<b>Margen negativo:</b> 1\n<estudioStockDetalle>IBUPROFENO 600 - 777777\n</estudioStockDetalle>", cuerpo);
            Assert.Contains("<b>Margen &lt; 10%:</b> 1\n<estudioStockDetalle2>PARACETAMOL 1G - 888888\n</estudioStockDetalle2>", cuerpo);
            Assert.Contains("<b>Stock &lt; 0:</b> 1\n<estudioStockDetalle3>OMEPRAZOL 20MG - 999999\n</estudioStockDetalle3>", cuerpo);
            Assert.Contains("stock mín=0):</b> 1\n<estudioStockDetalle4>OMEPRAZOL 20MG - 999999\n</estudioStockDetalle4>", cuerpo);
            Assert.Contains("<b>Stock &lt; Venta Media Diaria:</b> 1\n<estudioStockDetalle5>SUERO FISIOLOGICO - 100000 - (0 / 1)\n", cuerpo);
            // Suero has stock 0, and its 400 units sold on one other day this month appear as a
            // daily average of 1 and a daily maximum of 400.
            Assert.Contains("<b>Stock &lt; Venta Máxima Diaria:</b> 1\n<estudioStockDetalle6>SUERO FISIOLOGICO - 100000 - (0 / 400)\n", cuerpo);
            // Employees
            Assert.Contains("- 1 tickets anulados 10.00€\n- 1 variaciones stock 3 unidades\n\n<estudioEmpleadosDetalle>Tickets anulados\nLUIS : 10.00€ - 1\n\nVariaciones de Stock\nLUIS : 1.00 - 3\n", cuerpo);
            // Billing today: 53 € in 4 tickets, cost 37.50 €.
            Assert.Contains("- 53.00€\n- 0.50€ descuentos\n- 13.25€ / ticket medio\n- 29.25% margen medio\n- 8 unidades\n- 4 operaciones\n- 1.25 líneas / operación\n- 25.00% receta (2)\n- 75.00% libre (6)\n- -3.85% margen venta libre\n- 3.25€ venta libre / ticket", cuerpo);
            // Units and lines: 1 + 5 + 1 + 2 - 1 = 8 units over 5 lines in 4 tickets, so 1.25
            // lines per ticket. Free lines sell 13 € at a cost of 13.50 €, giving -3.85%, and 13 /
            // 4 = 3.25 € per ticket. Ana sells 23 € at a cost of 19.50 €, giving 15.22%. Luis
            // sells 40 - 10 = 30 € at a cost of 18 €, giving 40%, and his units read 1/0: one
            // financed, none free.
            Assert.Contains("Empleados\nLUIS : 30.00€\nANA : 23.00€\n\nDescuentos\nANA : 0.50€\nLUIS : 0.00€\n\nTicket medio - operaciones - unidades\nLUIS : 15.00€ - 2 - 1/0\nANA : 11.50€ - 2 - 1/6\n\nMargen medio\nLUIS : 40.00%\nANA : 15.22%\n", cuerpo);
            // The other periods have data too.
            Assert.DoesNotContain("No hay datos", cuerpo);
        }

        /// <summary>
        /// A robot that matches the pharmacy's stock, a ticket today by an employee with no row in
        /// empleado and no sales last year: the report is still sent, with its tags paired, the
        /// known employees' figures and a dash where last year has nothing to compare with.
        /// </summary>
        [Fact]
        public void SinDescuadresNiAnyoAnteriorYConUnEmpleadoDesconocidoEnviaElEstudio()
        {
            Preparar();
            using (MySqlConnection cnn = new MySqlConnection("Server=127.0.0.1;Port=3306;UID=victoria;password=victoria;database=gesql;"))
            {
                cnn.Open();
                // Morfina now has 4 in the robot, equal to the pharmacy, and fentanilo has 2
                // against 5, so there is no descuadre.
                Entorno.Ejecutar(cnn, "UPDATE gesstockrobot SET istock = @p0 WHERE idarticulo = @p1", 4, 101);
                // The lines go before their tickets. Removing sales 6 and 8 leaves last year with
                // no sales to compare with.
                Entorno.Ejecutar(cnn, "DELETE FROM ges302 WHERE idoperacion IN (@p0, @p1)", 6, 8);
                Entorno.Ejecutar(cnn, "DELETE FROM ges301 WHERE idoperacion IN (@p0, @p1)", 6, 8);
                // Employee 9 has no row in empleado. Ana's and Luis's figures stay as in the first
                // test, as the next assertions check.
                Venta(cnn, 9, 9, DateTime.Today.AddHours(9), 1m, (103, 1, 3m, 0));
            }
            Entorno.VaciarBuzon();

            Entorno.TicksEnHoraEvento(Entorno.NuevoMain());

            string cuerpo = Assert.Single(Entorno.Correos("ESTUP - ")).TextBody.Replace("\r\n", "\n");
            Assert.Contains("<estudioRobotDetalle2>\nDescuadres:\n\nNo hay descuadres\n</estudioRobotDetalle2></estudioRobot>\n", cuerpo);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(cuerpo, "</estudioRobot>"));
            Assert.Contains("Empleados\nLUIS : 30.00€\nANA : 23.00€\n\nDescuentos\nANA : 0.50€\nLUIS : 0.00€\n\n", cuerpo);
            // With nothing from last year, the lines-per-operation comparison prints a dash padded
            // to 28 columns instead of a ratio.
            Assert.Contains("Nº de líneas / operación:\n" + "-".PadRight(28) + "       /  -</datosComparativa>", cuerpo);
            Assert.DoesNotContain("NaN", cuerpo);
        }
    }
}
