using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Victoria
{
    public partial class Main
    {
        private static System.Timers.Timer oTimer;//Timer para enviar el estudio a las horas evento.
        private static System.Timers.Timer oTimerUpdates;//Timer para comprobar las actualizaciones.
        private int ult_env;//Estado del envío del estudio en la hora evento: -1 pendiente, 1 hecho.
        private List<Empleado> empleados;//Guarda los datos de los empleados disponibles.
        private Facturacion infoFacturacion;//Contiene los márgenes de facturación de la farmacia.

        /// <summary>
        /// Constructor
        /// </summary>
        public Main()
        {

            // A second copy exits with code 1 before any list, timer or window is created, so only
            // the first copy ever sends reports.
            if (SingleInstance.AlreadyRunning())
                Environment.Exit(1);
			
            

            empleados = new List<Empleado>();
            infoFacturacion = new Facturacion();

            // The update check runs once at start, before either timer begins; later checks come
            // only from the update timer.
            UpdateManager.Instance.checkUpdate();

            // -1 marks that no report has been sent yet.
            ult_env = -1;
            initializeTimer();
            initializeTimerUpdates();

            MainWindow m = new MainWindow();

        }

        /// <summary>
        /// Inicializa el timer que comprueba las horas evento para enviar el estudio.
        /// </summary>
        private void initializeTimer()
        {
            oTimer = new System.Timers.Timer();
            // 10000 ms is 10 seconds. Elapsed fires on a thread-pool thread and can overlap itself
            // if timerTicks runs longer than that.
            oTimer.Interval = 10000;
            oTimer.Elapsed += new System.Timers.ElapsedEventHandler(timerTicks);
            oTimer.AutoReset = true;
            oTimer.Enabled = true;
        }

        /// <summary>
        /// Cada 10 segundos comprueba si es una de las horas evento. Envía el estudio una sola vez
        /// por evento, mientras ult_env siga a -1; fuera de esos minutos lo vuelve a poner a -1.
        /// </summary>
        private void timerTicks(System.Object source, System.Timers.ElapsedEventArgs e)
        {
            DateTime ahora = DateTime.Now;
            if (Config.Instance.getHorasEvento().Contains(new HoraEvento(ahora.Hour, ahora.Minute)))
            {
                if (ult_env == -1)
                {
                    enviaDatos();
                }
            }
            else
            {
                ult_env = -1;
            }
        }

        private void initializeTimerUpdates()
        {
            Random rndInterval = new Random(DateTime.Now.Millisecond);
            // Next's upper bound is exclusive, so the interval is 900000 to 1199999 ms, about 15
            // to 20 minutes.
            int Interval = rndInterval.Next(900000, 1200000);
            oTimerUpdates = new System.Timers.Timer();
            oTimerUpdates.Interval = Interval;
            oTimerUpdates.Elapsed += new System.Timers.ElapsedEventHandler(timerUpdatesTicks);
            oTimerUpdates.AutoReset = true;
            oTimerUpdates.Enabled = true;
        }

        private void timerUpdatesTicks(System.Object source, System.Timers.ElapsedEventArgs e)
        {
            UpdateManager.Instance.checkUpdate();
        }
    }
}
