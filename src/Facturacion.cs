namespace Victoria
{
    /// <summary>
    /// Billing-wide average margins, overall and for non-prescription sales, for the same five
    /// periods that Empleado uses.
    /// </summary>
    public class Facturacion
    {
        //Datos del día
        public float margenMedio { get; set; }
        public float margenMedioVentaLibre { get; set; }

        //Datos del mes
        public float margenMedioMes { get; set; }
        public float margenMedioVentaLibreMes { get; set; }

        //Datos del mes año anterior
        public float margenMedioAnyoAnterior { get; set; }
        public float margenMedioVentaLibreAnyoAnterior { get; set; }

        //Datos del año
        public float margenMedioAnual { get; set; }
        public float margenMedioVentaLibreAnual { get; set; }

        //Datos del año año anterior
        public float margenMedioAnualAnyoAnterior { get; set; }
        public float margenMedioVentaLibreAnualAnyoAnterior { get; set; }

    }
}
