namespace Victoria
{
    /// <summary>
    /// One article of the study: its national code, its name, its stock in the robot and in the
    /// pharmacy, and its average and highest daily sales.
    /// </summary>
    public class Producto
    {
        public int codigoNacional { get; set; }
        public string nombre { get; set; }
        public int stockRobot { get; set; }
        public int stockFarmacia { get; set; }
        public int ventaMedia { get; set; }
        public int ventaMaxima { get; set; }

        public Producto(int codigoNacional, string nombre, int stockRobot, int stockFarmacia, int ventaMedia, int ventaMaxima)
        {
            this.codigoNacional = codigoNacional;
            this.nombre = nombre;
            this.stockRobot = stockRobot;
            this.stockFarmacia = stockFarmacia;
            this.ventaMedia = ventaMedia;
            this.ventaMaxima = ventaMaxima;
        }
    }
}
