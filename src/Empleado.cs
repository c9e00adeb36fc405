/*
 * Holds one employee's sales figures as plain settable properties, with no logic of their own. The
 * same fourteen properties repeat for five periods: the day, the month, the same month one year
 * earlier, the year, and the previous year. A final block holds negative-sales and price-variation
 * figures for the day, the month and the prior year's month. Whoever fills the object sets each
 * value, and every numeric property starts at zero.
 */
namespace Victoria
{
    public class Empleado
    {
        /// <summary>
        /// Set only by the id constructor; the name constructor leaves id at 0, and the id
        /// constructor leaves nombre null.
        /// </summary>
        public int id { get; set; }
        public string nombre { get; set; }

        //Datos del día
        public float totalEuros { get; set; }
        /// <summary>
        /// Amounts, margins and averages are float, while counts of operations, lines and units are
        /// int; the same split repeats in every period block.
        /// </summary>
        public float totalEurosReceta { get; set; }
        public float totalEurosVentaLibre { get; set; }
        public float totalDescuentos { get; set; }
        public int totalOperaciones { get; set; }
        public int totalLineas { get; set; }
        public int unidadesReceta { get; set; }
        public int unidadesVentaLibre { get; set; }
        public int totalOperacionesConVentaLibre { get; set; }
        public float margenMedio { get; set; }
        public float margenMedioVentaLibre { get; set; }
        public float ventaLibrePorTicket { get; set; }
        public float ticketMedio { get; set; }
        public float ticketMedioVentaLibre { get; set; }

        //Datos del mes
        public float totalEurosMes { get; set; }
        /// <summary>
        /// Each later block repeats the day block's fourteen names with one suffix: Mes,
        /// AnyoAnterior, Anual or AnualAnyoAnterior. A new measure therefore has to be added to all
        /// five blocks to keep them parallel.
        /// </summary>
        public float totalEurosRecetaMes { get; set; }
        public float totalEurosVentaLibreMes { get; set; }
        public float totalDescuentosMes { get; set; }
        public int totalOperacionesMes { get; set; }
        public int totalLineasMes { get; set; }
        public int unidadesRecetaMes { get; set; }
        public int unidadesVentaLibreMes { get; set; }
        public int totalOperacionesConVentaLibreMes { get; set; }
        public float margenMedioMes { get; set; }
        public float margenMedioVentaLibreMes { get; set; }
        public float ventaLibrePorTicketMes { get; set; }
        public float ticketMedioMes { get; set; }
        public float ticketMedioVentaLibreMes { get; set; }

        //Datos del mes año anterior
        public float totalEurosAnyoAnterior { get; set; }
        public float totalEurosRecetaAnyoAnterior { get; set; }
        public float totalEurosVentaLibreAnyoAnterior { get; set; }
        public float totalDescuentosAnyoAnterior { get; set; }
        public int totalOperacionesAnyoAnterior { get; set; }
        public int totalLineasAnyoAnterior { get; set; }
        public int unidadesRecetaAnyoAnterior { get; set; }
        public int unidadesVentaLibreAnyoAnterior { get; set; }
        public int totalOperacionesConVentaLibreAnyoAnterior { get; set; }
        public float margenMedioAnyoAnterior { get; set; }
        public float margenMedioVentaLibreAnyoAnterior { get; set; }
        public float ventaLibrePorTicketAnyoAnterior { get; set; }
        public float ticketMedioAnyoAnterior { get; set; }
        public float ticketMedioVentaLibreAnyoAnterior { get; set; }

        //Datos del año
        public float totalEurosAnual { get; set; }
        public float totalEurosRecetaAnual { get; set; }
        public float totalEurosVentaLibreAnual { get; set; }
        public float totalDescuentosAnual { get; set; }
        public int totalOperacionesAnual { get; set; }
        public int totalLineasAnual { get; set; }
        public int unidadesRecetaAnual { get; set; }
        public int unidadesVentaLibreAnual { get; set; }
        public int totalOperacionesConVentaLibreAnual { get; set; }
        public float margenMedioAnual { get; set; }
        public float margenMedioVentaLibreAnual { get; set; }
        public float ventaLibrePorTicketAnual { get; set; }
        public float ticketMedioAnual { get; set; }
        public float ticketMedioVentaLibreAnual { get; set; }

        //Datos del año año anterior
        public float totalEurosAnualAnyoAnterior { get; set; }
        public float totalEurosRecetaAnualAnyoAnterior { get; set; }
        public float totalEurosVentaLibreAnualAnyoAnterior { get; set; }
        public float totalDescuentosAnualAnyoAnterior { get; set; }
        public int totalOperacionesAnualAnyoAnterior { get; set; }
        public int totalLineasAnualAnyoAnterior { get; set; }
        public int unidadesRecetaAnualAnyoAnterior { get; set; }
        public int unidadesVentaLibreAnualAnyoAnterior { get; set; }
        public int totalOperacionesConVentaLibreAnualAnyoAnterior { get; set; }
        public float margenMedioAnualAnyoAnterior { get; set; }
        public float margenMedioVentaLibreAnualAnyoAnterior { get; set; }
        public float ventaLibrePorTicketAnualAnyoAnterior { get; set; }
        public float ticketMedioAnualAnyoAnterior { get; set; }
        public float ticketMedioVentaLibreAnualAnyoAnterior { get; set; }

        //Datos de negativos/variación de precio
        //Datos del día
        public float totalNegativosHoy { get; set; }
        public int totalNegativosUdsHoy { get; set; }
        /// <summary>
        /// An int, unlike the float totalNegativos amounts, so it holds whole numbers only; the Mes
        /// and AnyoAnterior variation fields follow the same types.
        /// </summary>
        public int totalVariacionHoy { get; set; }
        public int numeroVariacionesHoy { get; set; }
        public float totalNegativosMes { get; set; }
        public int totalNegativosUdsMes { get; set; }
        public int totalVariacionMes { get; set; }
        public int numeroVariacionesMes { get; set; }
        //Del mes y año anterior
        public float totalNegativosAnyoAnterior { get; set; }
        public int totalNegativosUdsAnyoAnterior { get; set; }
        public int totalVariacionAnyoAnterior { get; set; }
        public int numeroVariacionesAnyoAnterior { get; set; }

        /// <summary>
        /// Leaves every other property at its default, so the caller must fill in the name and the
        /// figures afterwards.
        /// </summary>
        public Empleado(int id)
        {
            this.id = id;
        }

        public Empleado(string nombre)
        {
            this.nombre = nombre;
        }
    }
}
