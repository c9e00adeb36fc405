/*
 * Reads robot, stock and employee data from one of three database back ends (SQL Server, Oracle or
 * MySQL), chosen by Config.Instance.getSoftware, then builds a long marked-up report string and
 * sends it. The Robot and Stock objects and the matching setEmpleados method all use one open
 * connection, which is closed once they have run. The report is then built section by section:
 * robot study, stock study, employee cancellations and stock variations, and billing for today,
 * this month, this year and the same periods a year earlier. It ends with a yearly and monthly
 * comparison table. The finished text goes to Data.envia_info, whose result sets ult_env and the
 * return value. Any exception is logged, reported through notifica_error and turned into false.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using Victoria;
using System.Windows;
using System.Linq;
using MySql.Data.MySqlClient;

using Oracle.ManagedDataAccess.Client;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Globalization;
using AutoUpdaterDotNET;


namespace Victoria
{
    public partial class Main
    {


        #region metodos


        /// <summary>
        /// Returns true only when every step runs without throwing and envia_info reports success.
        /// It returns false when the send fails or when any exception is raised while connecting,
        /// loading or formatting. The fields empleados and infoFacturacion are read here but never
        /// assigned here, so they must already hold this run's data when the report sections are
        /// built. The only step that runs before they are read is the back end's setEmpleados call.
        /// </summary>
        private bool enviaDatos()
        {
            // Every section is appended to this one string in a fixed order, starting with a
            // dashed separator line. Each section is wrapped in its own tag pair, such as
            // estudioRobot or datosFacturacion. When editing a section, keep its opening and
            // closing tags matched.
            string msgWork = "----------------------------------------------\n";
            string msgerror = "";
            // fecha supplies the day, month and year printed in the section headers, and myear - 1
            // is the comparison year. The month names in the monthly headers come from
            // DateTime.Now, not from fecha.
            DateTime fecha = Utils.Instance.obtenerFecha();
            int myear = fecha.Year;
            // PadLeft(2, '0') makes single-digit values two characters wide. Day 7 becomes "07",
            // so the header date reads dd.MM.yyyy.
            string mday = fecha.Day.ToString().PadLeft(2, '0');
            string mmonth = fecha.Month.ToString().PadLeft(2, '0');
            // Figures with no period suffix start as today's totals and are later overwritten with
            // the month's totals. The *AnyoAnterior figures are for the same month a year earlier,
            // the *Anual figures for the current year, and the *AnualAnyoAnterior figures for the
            // previous year. All of them start at zero, and the comparison table treats a zero
            // figure from the earlier period as no data.
            float margenMedio = 0;
            float totalEurosVentaLibre = 0;
            float ticketMedioVentaLibre = 0;
            float totalDescuentos = 0;
            float margenMedioVentaLibre = 0;
            float totalEuros = 0;
            float totalEurosAnyoAnterior = 0;
            float margenMedioAnyoAnterior = 0;
            float ticketMedioVentaLibreAnyoAnterior = 0;
            float margenMedioVentaLibreAnyoAnterior = 0;
            float totalEurosReceta = 0;
            float totalEurosAnual = 0;
            float totalDescuentosAnual = 0;
            float margenMedioAnual = 0;
            float ticketMedioVentaLibreAnual = 0;
            float margenMedioVentaLibreAnual = 0;
            float totalEurosAnualAnyoAnterior = 0;
            float totalDescuentosAnualAnyoAnterior = 0;
            float margenMedioAnualAnyoAnterior = 0;
            float ticketMedioVentaLibreAnualAnyoAnterior = 0;
            float margenMedioVentaLibreAnualAnyoAnterior = 0;
            int totalOperaciones = 0;
            int totalOperacionesAnyoAnterior = 0;
            int totalOperacionesAnual = 0;
            int totalOperacionesAnualAnyoAnterior = 0;
            int totalLineasAnyoAnterior = 0;
            int unidadesVentaLibre = 0;
            int totalLineas = 0;
            int totalUnidades = 0;
            int unidadesReceta = 0;
            int unidadesRecetaAnyoAnterior = 0;
            int unidadesVentaLibreAnyoAnterior = 0;
            int totalUnidadesAnyoAnterior = 0;
            int unidadesVentaLibreAnual = 0;
            int totalLineasAnual = 0;
            int totalUnidadesAnual = 0;
            int unidadesRecetaAnual = 0;
            int unidadesVentaLibreAnualAnyoAnterior = 0;
            int totalLineasAnualAnyoAnterior = 0;
            int totalUnidadesAnualAnyoAnterior = 0;
            int unidadesRecetaAnualAnyoAnterior = 0;
            // One scratch value reused by every comparison: each branch overwrites it, passes it
            // through checkPorcentaje and formats it at once. No value carries over from one
            // comparison to the next.
            double mPorcentaje = 0.0;
            Robot infoRobot = null;
            Stock infoStock = null;
            // Counts failed open attempts for the SQL Server connection only. The Oracle and MySQL
            // branches make a single attempt.
            int intentos = 0;

            try
            {
                // ult_env is set to 1 before any work. The catch block does not change it, so a
                // failure while building the message leaves it at 1. Only a failed send at the end
                // sets it to -1.
                ult_env = 1;

                // The switch has no default case. If getSoftware returns anything other than the
                // three handled values, infoRobot and infoStock stay null. The first access to
                // infoRobot.tieneRobot then throws, and the outer catch logs it and returns false.
                switch (Config.Instance.getSoftware())
                {

                    case Software.Farmatic:

                        #region FARMATIC

                        SqlConnection con;
                        // The literal user name "winAuth" selects integrated Windows security and
                        // ignores the configured password. Any other user name is put into the
                        // connection string together with getServidorPW. Both forms target the
                        // Farmatic catalog with a 300-second connection timeout.
                        if (Config.Instance.getServidorUser() == "winAuth")
                        {
                            con = new SqlConnection("Data Source=" + Config.Instance.getServerIP() + ";Initial Catalog=Farmatic;Integrated Security=SSPI; Connection Timeout=300;");
                        }
                        else
                        {
                            con = new SqlConnection("Data Source=" + Config.Instance.getServerIP() + ";Initial Catalog=Farmatic;User ID=" + Config.Instance.getServidorUser() + ";Password=" + Config.Instance.getServidorPW() + "; Connection Timeout=300;");
                        }

                        // The loop repeats Open until the state is Open or five attempts have
                        // failed. A successful first Open ends the loop after one pass without
                        // touching intentos.
                        intentos = 0;
                        while (con.State != System.Data.ConnectionState.Open && intentos < 5)
                        {
                            try
                            {
                                con.Open();
                            }
                            catch (Exception ex)
                            {
                                // Only failures increase the counter. Each failure logs the
                                // attempt number, message and stack trace, and replaces msgerror
                                // with the latest details.
                                intentos++;
                                Utils.Instance.logError("Error de conexión a base de datos. Reintento " + intentos);
                                Utils.Instance.logError(ex.Message);
                                Utils.Instance.logError(ex.StackTrace);
                                msgerror = "Error de conexión a base de datos. Reintento " + intentos + "\n\n" + ex.Message + "\n\n" + ex.StackTrace;
                            }

                            // The check runs on every pass but is true on only one: the pass where
                            // the fifth failure was counted. That pass sends a single
                            // notification, and the loop condition then ends the loop.
                            if (intentos == 5) Utils.Instance.notifica_error(msgerror);
                        }

                        // Robot and Stock take three connection slots. The SQL Server connection
                        // goes in the first slot, while the MySQL and Oracle branches below fill
                        // the second and third. The set*Farmatic call chooses which back-end query
                        // is run against that connection.
                        infoRobot = new Robot(con, null, null);
                        infoRobot.setRobotFarmatic();

                        infoStock = new Stock(con, null, null);
                        infoStock.setStockFarmatic();

                        // Loads the employee data over the same open connection. It has to run
                        // before Close on the next line.
                        setEmpleadosFarmatic(con);

                        // All three loaders above must have finished before this Close. Moving any
                        // of them after this line would leave it working on a closed connection.
                        con.Close();

                        #endregion

                        break;
                    case Software.Nixfarma:

                        #region NIXFARMA

                        // Builds an Oracle descriptor string with the configured host, TCP port
                        // 1521 and a fixed service name, plus the configured user and password.
                        // Unlike the SQL Server branch, there is no retry.
                        string cadena = "Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=" + Config.Instance.getServerIP() + ")(PORT=1521)))(CONNECT_DATA=(SERVICE_NAME=DP11.WORLD)));User ID=" + Config.Instance.getServidorUser() + ";Password=" + Config.Instance.getServidorPW();
                        OracleConnection orcon = new OracleConnection(cadena);
                        // A failure to open here goes straight to the outer catch, so the whole
                        // report is abandoned and false is returned.
                        orcon.Open();

                        // The Oracle connection fills the third constructor slot of Robot and
                        // Stock. setRobotNixfarma and setStockNixfarma then read through it.
                        infoRobot = new Robot(null, null, orcon);
                        infoRobot.setRobotNixfarma();

                        infoStock = new Stock(null, null, orcon);
                        infoStock.setStockNixfarma();

                        // Employee data is loaded while orcon is still open. The connection is
                        // closed right after.
                        setEmpleadosNixfarma(orcon);

                        orcon.Close();

                        #endregion

                        break;
                    case Software.Farmanager:

                        #region FARMANAGER

                        // string.Format fills the placeholders in order: server address, port
                        // "3306", user, password and the fixed database name "gesql".
                        MySqlConnection mycon = new MySqlConnection(string.Format("Server={0};Port={1};UID={2}; password={3}; database={4};",
                            Config.Instance.getServerIP(), "3306", Config.Instance.getServidorUser(), Config.Instance.getServidorPW(), "gesql"));
                        // A single Open attempt. On failure the outer catch handles it as a
                        // whole-report error.
                        mycon.Open();

                        // The MySQL connection goes in the second constructor slot of Robot and
                        // Stock.
                        infoRobot = new Robot(null, mycon, null);
                        infoRobot.setRobotFarmanager();

                        infoStock = new Stock(null, mycon, null);
                        infoStock.setStockFarmanager();

                        setEmpleadosFarmanager(mycon);

                        mycon.Close();

                        #endregion

                        break;
                }

                #region ESTUDIO ROBOT


                // The robot section header is appended first. What follows depends only on
                // infoRobot.tieneRobot.
                msgWork += "<estudioRobot><b>Estudio Robot</b> (+info /infoRobot):";

                // When there is no robot, the section reduces to "NO ROBOT" and its closing tag.
                // No counts or detail blocks are written.
                if (infoRobot.tieneRobot)
                {
                    msgWork += "\n\n";
                    msgWork += string.Format("Total estupefacientes en el robot: {0}\n", infoRobot.totalEstupRobot.ToString());
                    msgWork += string.Format("Total estupefacientes en farmacia: {0}\n", infoRobot.totalEstupFarmacia.ToString());
                    // The summary line counts infoRobot.descuadresRobot, the list printed in the
                    // second detail block below.
                    msgWork += string.Format("Stock Robot > Stock Farmacia: {0}\n", infoRobot.descuadresRobot.Count);

                    // The first detail block prints the entries of infoRobot.estupefacientes under
                    // the heading "Descuadres". Each entry is followed by a blank line, and the
                    // national code is trimmed. When that list is empty, "No hay descuadres" is
                    // printed instead.
                    msgWork += "<estudioRobotDetalle>";
                    msgWork += "Descuadres:\n\n";
                    if (infoRobot.estupefacientes.Count > 0)
                    {
                        foreach (Producto pro in infoRobot.estupefacientes)
                        {
                            msgWork += string.Format("-{0}({1}): Hay {2} en el robot y {3} en total.\n\n", pro.nombre.ToString(), pro.codigoNacional.ToString().Trim(), pro.stockRobot.ToString(), pro.stockFarmacia.ToString());
                        }
                    }
                    else
                        msgWork += "No hay descuadres\n\n";

                    msgWork += "</estudioRobotDetalle>";
                    // The second detail block prints descuadresRobot in the same name, code, robot
                    // stock and total stock format, with one newline per entry. An empty list
                    // prints "No hay descuadres".
                    msgWork += "<estudioRobotDetalle2>\n";
                    msgWork += "Descuadres:\n\n";
                    if (infoRobot.descuadresRobot.Count > 0)
                    {
                        foreach (Producto pro in infoRobot.descuadresRobot)
                        {
                            msgWork += string.Format("-{0}({1}): Hay {2} en el robot y {3} en total.\n", pro.nombre.ToString(), pro.codigoNacional.ToString().Trim(), pro.stockRobot.ToString(), pro.stockFarmacia.ToString());
                        }
                    }
                    else
                    {
                        msgWork += "No hay descuadres\n";
                    }
                    msgWork += "</estudioRobotDetalle2>";
                    msgWork += "</estudioRobot>\n";

                }
                else
                {
                    // The no-robot branch closes estudioRobot right away. Unlike the other branch,
                    // it adds no trailing newline after the closing tag.
                    msgWork += "\n\nNO ROBOT\n\n</estudioRobot>";
                }

                #endregion

                #region STOCK

                // The four stock lists below are written unconditionally: a bold count line, then
                // a numbered detail tag listing each product as "name - code". Two more lists are
                // added only when the back end is Farmanager.
                msgWork += "<estudioStock><b>Estudio stock</b> (+info /infoStock):\n\n";
                // In the report text, "&lt;" is used wherever a literal less-than sign is meant,
                // because the text also carries markup such as <b>. A raw "<" would be read as the
                // start of a tag.
                msgWork += "<b>Margen negativo:</b> " + infoStock.margenNegativo.Count.ToString() + "\n";

                msgWork += "<estudioStockDetalle>";
                // The national code is printed as returned by ToString, without the Trim used in
                // the robot section.
                foreach (Producto pro in infoStock.margenNegativo)
                {
                    msgWork += string.Format("{0} - {1}\n", pro.nombre.ToString(), pro.codigoNacional.ToString());
                }
                msgWork += "</estudioStockDetalle>";

                msgWork += "<b>Margen &lt; 10%:</b> " + infoStock.margenMenor10.Count.ToString() + "\n";

                msgWork += "<estudioStockDetalle2>";
                foreach (Producto pro in infoStock.margenMenor10)
                {
                    msgWork += string.Format("{0} - {1}\n", pro.nombre.ToString(), pro.codigoNacional.ToString());
                }
                msgWork += "</estudioStockDetalle2>";

                msgWork += "<b>Stock &lt; 0:</b> " + infoStock.stockMenor0.Count.ToString() + "\n";

                msgWork += "<estudioStockDetalle3>";
                foreach (Producto pro in infoStock.stockMenor0)
                {
                    msgWork += string.Format("{0} - {1}\n", pro.nombre.ToString(), pro.codigoNacional.ToString());
                }
                msgWork += "</estudioStockDetalle3>";

                // The rule named in the label (sold today, stock 0 and minimum stock 0) is applied
                // inside Stock when posiblesFaltas is filled. This method only prints the result.
                msgWork += "<b>Posibles faltas (ventas de hoy con stock=0 y stock mín=0):</b> " + infoStock.posiblesFaltas.Count.ToString() + "\n";

                msgWork += "<estudioStockDetalle4>";
                foreach (Producto pro in infoStock.posiblesFaltas)
                {
                    msgWork += string.Format("{0} - {1}\n", pro.nombre.ToString(), pro.codigoNacional.ToString());
                }
                msgWork += "</estudioStockDetalle4>";

                // Only the Farmanager branch prints these two lists. They read ventaMedia and
                // ventaMaxima from infoStock.ventasStock.
                if (Config.Instance.getSoftware() == Software.Farmanager)
                {
                    // A product is counted when its average daily sale is above its pharmacy
                    // stock. With stockFarmacia 2 and ventaMedia 3.5 it is counted and listed as
                    // "(2 / 3.5)". A product whose two values are equal is not counted.
                    msgWork += "<b>Stock &lt; Venta Media Diaria:</b> " +
                        infoStock.ventasStock.Where(item => item.ventaMedia > item.stockFarmacia).ToList().Count.ToString() + "\n";

                    msgWork += "<estudioStockDetalle5>";
                    // The same filter is evaluated a second time for the detail list, so the count
                    // and the list come from the same condition.
                    foreach (Producto pro in infoStock.ventasStock.Where(item => item.ventaMedia > item.stockFarmacia).ToList())
                    {
                        msgWork += string.Format("{0} - {1} - ({2} / {3})\n", pro.nombre.ToString(), pro.codigoNacional.ToString(), pro.stockFarmacia.ToString(), pro.ventaMedia.ToString());
                    }
                    msgWork += "</estudioStockDetalle5>";

                    // Same pattern as above, but against ventaMaxima, the maximum daily sale. A
                    // product can appear in both lists.
                    msgWork += "<b>Stock &lt; Venta Máxima Diaria:</b> " +
                        infoStock.ventasStock.Where(item => item.ventaMaxima > item.stockFarmacia).ToList().Count.ToString() + "\n";

                    msgWork += "<estudioStockDetalle6>";
                    foreach (Producto pro in infoStock.ventasStock.Where(item => item.ventaMaxima > item.stockFarmacia).ToList())
                    {
                        msgWork += string.Format("{0} - {1} - ({2} / {3})\n", pro.nombre.ToString(), pro.codigoNacional.ToString(), pro.stockFarmacia.ToString(), pro.ventaMaxima.ToString());
                    }
                    msgWork += "</estudioStockDetalle6>";


                }



                // The closing separator and the estudioStock tag end the stock section whatever
                // the back end.
                msgWork += "----------------------------------------------</estudioStock>\n\n";


                #endregion

                #region EMPLEADOS

                // The header carries the date from fecha in dd.MM.yyyy form, built from the
                // zero-padded day and month.
                msgWork += string.Format("<estudioEmpleados><b>Estudio empleados</b> (+info /infoEmpleados):\n{0}.{1}.{2}\n", mday, mmonth, myear);

                // Both totals are sums over all employees, so an empty employee list gives 0. A
                // total of 0 switches the detail blocks below to their "no data" messages.
                int totalNegativosUdsHoy = empleados.Sum(item => item.totalNegativosUdsHoy);
                int numeroVariacionesHoy = empleados.Sum(item => item.numeroVariacionesHoy);

                // The summary line prints the cancelled-ticket count, the cancelled euros with
                // format F, the number of stock variations and the total units varied.
                msgWork += string.Format("- {0} tickets anulados {1}€\n- {2} variaciones stock {3} unidades\n\n",
                    totalNegativosUdsHoy.ToString(),
                    empleados.Sum(item => item.totalNegativosHoy).ToString("F"),
                    numeroVariacionesHoy.ToString(),
                    empleados.Sum(item => item.totalVariacionHoy).ToString());

                msgWork += "<estudioEmpleadosDetalle>Tickets anulados\n";
                // Only employees with at least one cancelled unit today are listed, sorted by that
                // count from highest to lowest. Each line shows euros, then units.
                if (totalNegativosUdsHoy > 0)
                {
                    foreach (Empleado e in empleados.Where(item => item.totalNegativosUdsHoy>0).OrderByDescending(e => e.totalNegativosUdsHoy).ToList())
                    {
                        msgWork += e.nombre + " : " + e.totalNegativosHoy.ToString("F") + "€ - " + e.totalNegativosUdsHoy.ToString() + "\n";
                    }
                }else
                {
                    msgWork += "No se han anulado tickets\n";
                }

                msgWork += "\nVariaciones de Stock\n";

                if (numeroVariacionesHoy > 0)
                {
                    // Employees with no variation today are left out, and the rest are listed from
                    // most to fewest variations.
                    foreach (Empleado e in empleados.Where(item => item.numeroVariacionesHoy > 0).OrderByDescending(e => e.numeroVariacionesHoy).ToList())
                    {
                        // numeroVariacionesHoy is an integer formatted with F, so a count of 3
                        // prints with decimals, as 3.00 where F gives two digits. It is followed
                        // by the units varied.
                        msgWork += e.nombre + " : " + e.numeroVariacionesHoy.ToString("F") + " - " + e.totalVariacionHoy.ToString() + "\n";
                    }
                }
                else
                {
                    msgWork += "No hay variaciones de stock\n";
                }

                msgWork += "\n</estudioEmpleadosDetalle>";

                // This block repeats the daily one with the *Mes fields for the current month.
                int totalNegativosUdsMes = empleados.Sum(item => item.totalNegativosUdsMes);
                // From here on, numeroVariacionesHoy holds the month's variation count, not
                // today's. The monthly detail list and the comparison with last year both read it
                // with this meaning.
                numeroVariacionesHoy = empleados.Sum(item => item.numeroVariacionesMes);
                msgWork += string.Format("<b>{0} {1}</b>\n- {2} tickets anulados {3}€\n- {4} variaciones stock {5} unidades",
                    DateTime.Now.ToString("MMMM", new CultureInfo("es-ES")).Remove(1).ToUpper() + DateTime.Now.ToString("MMMM", new CultureInfo("es-ES")).Substring(1),
                    myear,
                    totalNegativosUdsMes.ToString(),
                    empleados.Sum(item => item.totalNegativosMes).ToString("F"),
                    numeroVariacionesHoy.ToString(),
                    empleados.Sum(item => item.totalVariacionMes).ToString());

                // Same structure as the daily detail, filtered and sorted by the monthly counts.
                msgWork += "<estudioEmpleadosDetalle2>\n\nTickets anulados\n";

                if (totalNegativosUdsMes > 0)
                {
                    foreach (Empleado e in empleados.Where(item => item.totalNegativosUdsMes>0).OrderByDescending(e => e.totalNegativosUdsMes).ToList())
                    {
                        msgWork += e.nombre + " : " + e.totalNegativosMes.ToString("F") + "€ - " + e.totalNegativosUdsMes.ToString() + "\n";
                    }
                }
                else
                {
                    msgWork += "No se han anulado tickets\n";
                }

                msgWork += "\nVariaciones de Stock\n";

                // The test reads numeroVariacionesHoy, which now holds the monthly total assigned
                // above.
                if (numeroVariacionesHoy > 0)
                {
                    foreach (Empleado e in empleados.Where(item => item.numeroVariacionesMes > 0).OrderByDescending(e => e.numeroVariacionesMes).ToList())
                    {
                        msgWork += e.nombre + " : " + e.numeroVariacionesMes.ToString("F") + " - " + e.totalVariacionMes.ToString() + "\n";
                    }
                }
                else
                {
                    msgWork += "No hay variaciones de stock\n";
                }

                msgWork += "\n</estudioEmpleadosDetalle2>";

                // These are the same month's figures a year earlier. They are shown under the
                // current month name with myear - 1 and are used in the comparison that follows.
                int totalNegUdsAnt = empleados.Sum(item => item.totalNegativosUdsAnyoAnterior);
                int numVariacionesAnt = empleados.Sum(item => item.numeroVariacionesAnyoAnterior);
                msgWork += string.Format("<estudioEmpleadosMesAnterior><b>{0} {1}</b>\n- {2} tickets anulados {3}€\n- {4} variaciones stock {5} unidades</estudioEmpleadosMesAnterior>",
                    DateTime.Now.ToString("MMMM", new CultureInfo("es-ES")).Remove(1).ToUpper() + DateTime.Now.ToString("MMMM", new CultureInfo("es-ES")).Substring(1),
                    myear - 1,
                    totalNegUdsAnt.ToString(),
                    empleados.Sum(item => item.totalNegativosAnyoAnterior).ToString("F"),
                    numVariacionesAnt.ToString(),
                    empleados.Sum(item => item.totalVariacionAnyoAnterior).ToString());

                // The header compares the current month and year with the same month of the
                // previous year, for example 03.2024 vs 03.2023 in mm.yyyy form.
                msgWork += string.Format("\n\n<b>Comparativa {0}.{1} vs {0}.{2}</b>\n", mmonth, myear, myear-1);

                // With no cancelled units in last year's month there is nothing to divide by. The
                // line shows only "- Tickets anulados", with no percentage.
                if (totalNegUdsAnt == 0)
                {
                    msgWork += "- Tickets anulados\n";
                }
                else if (totalNegativosUdsMes > totalNegUdsAnt)
                {
                    // The change is relative to last year. With 12 this month and 10 last year,
                    // |12 - 10| / 10 * 100 gives 20, printed as "<iconDown> +20.00% Tickets
                    // anulados (+2)". For cancellations, a rise is paired with iconDown.
                    mPorcentaje = (Convert.ToDouble(Math.Abs(totalNegativosUdsMes - totalNegUdsAnt)) / Convert.ToDouble(Math.Abs(totalNegUdsAnt))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    msgWork += string.Format("<iconDown> {0}% Tickets anulados (+{1})\n", "+" + mPorcentaje.ToString("F"), Math.Abs(totalNegativosUdsMes - totalNegUdsAnt));
                }
                else
                {
                    // The else branch also covers equal counts. Those print iconUp with " -0.00"
                    // and "(-0)".
                    mPorcentaje = (Convert.ToDouble(Math.Abs(totalNegativosUdsMes - totalNegUdsAnt)) / Convert.ToDouble(Math.Abs(totalNegUdsAnt))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    msgWork += string.Format("<iconUp> {0}% Tickets anulados (-{1})\n", " -" + mPorcentaje.ToString("F"), Math.Abs(totalNegativosUdsMes - totalNegUdsAnt));
                }

                // Variations follow the same rules: "-" with no data last year, iconDown for a
                // rise, and iconUp for a fall or no change. The percentage is relative to last
                // year's count.
                if (numVariacionesAnt == 0)
                {
                    msgWork += "- Variaciones Stock\n";
                }
                else if (numeroVariacionesHoy > numVariacionesAnt)
                {
                    mPorcentaje = (Convert.ToDouble(Math.Abs(numeroVariacionesHoy - numVariacionesAnt)) / Convert.ToDouble(Math.Abs(numVariacionesAnt))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    msgWork += string.Format("<iconDown> {0}% Variaciones Stock (+{1})\n", "+" + mPorcentaje.ToString("F"), Math.Abs(numeroVariacionesHoy - numVariacionesAnt));
                }
                else
                {
                    mPorcentaje = (Convert.ToDouble(Math.Abs(numeroVariacionesHoy - numVariacionesAnt)) / Convert.ToDouble(Math.Abs(numVariacionesAnt))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    msgWork += string.Format("<iconUp> {0}% Variaciones Stock (-{1})\n", " -" + mPorcentaje.ToString("F"), Math.Abs(numeroVariacionesHoy - numVariacionesAnt));
                }

                // The employee section closes here. The billing sections that follow read
                // different Empleado fields.
                msgWork += "\n</estudioEmpleados>";
                #endregion

                #region FACTURACION

                // Today's billing header, carrying the same dd.MM.yyyy date from fecha.
                msgWork += string.Format("<datosFacturacion><b>Estudio facturación</b> (+info /infoFacturacion):\n{0}.{1}.{2}\n", mday, mmonth, myear);
                // The summary is written only when the employees' euro total is above zero.
                // Otherwise only a newline follows the header, and the detail block prints its "no
                // data" text.
                if (empleados.Sum(item => item.totalEuros) > 0)
                {
                    totalEurosReceta = empleados.Sum(item => item.totalEurosReceta);
                    totalEurosVentaLibre = empleados.Sum(item => item.totalEurosVentaLibre);
                    // totalOperaciones is the divisor for ticket average, lines per operation and
                    // over-the-counter euros per ticket, both here and later in the comparison.
                    totalOperaciones = empleados.Sum(item => item.totalOperaciones);
                    totalDescuentos = empleados.Sum(item => item.totalDescuentos);
                    // Total sales are prescription plus over-the-counter euros. The discounts in
                    // totalDescuentos are reported separately and are not subtracted here.
                    totalEuros = totalEurosReceta + totalEurosVentaLibre;
                    unidadesReceta = empleados.Sum(item => item.unidadesReceta);
                    unidadesVentaLibre = empleados.Sum(item => item.unidadesVentaLibre);
                    totalLineas = empleados.Sum(item => item.totalLineas);
                    // Total units are prescription units plus over-the-counter units. They are the
                    // denominator of the two share percentages below.
                    totalUnidades = unidadesReceta + unidadesVentaLibre;
                    // Both margins come from infoFacturacion, not from employee sums. This method
                    // only reads them.
                    margenMedio = infoFacturacion.margenMedio;
                    margenMedioVentaLibre = infoFacturacion.margenMedioVentaLibre;
                    // The over-the-counter euros per operation are stored in ticketMedioVentaLibre.
                    // The daily text prints the same quotient inline as argument {12}.
                    ticketMedioVentaLibre = Convert.ToSingle(totalEurosVentaLibre / Convert.ToDouble(empleados.Sum(item => item.totalOperaciones)));

                    // The numbered placeholders are not in output order ({11} is printed before
                    // {6}), but the arguments are supplied in index order 0 to 12. With 30
                    // prescription units and 70 over-the-counter units the shares print as 30.00%
                    // (30) and 70.00% (70).
                    msgWork += string.Format("- {0}€\n- {1}€ descuentos\n- {2}€ / ticket medio\n- {3}% margen medio\n- {4} unidades\n- {5} operaciones\n- {11} líneas / operación\n- {6}% receta ({7})\n- {8}% libre ({9})\n- {10}% margen venta libre\n- {12}€ venta libre / ticket",
                         totalEuros.ToString("F"),
                         totalDescuentos.ToString("F"),
                         (totalEuros / totalOperaciones).ToString("F"),
                         margenMedio.ToString("F"),
                         totalUnidades,
                         totalOperaciones,
                         ((Convert.ToDouble(unidadesReceta) / Convert.ToDouble(totalUnidades)) * 100.0).ToString("F"), unidadesReceta,
                         ((Convert.ToDouble(unidadesVentaLibre) / Convert.ToDouble(totalUnidades)) * 100.0).ToString("F"), unidadesVentaLibre,
                         margenMedioVentaLibre.ToString("F"),
                         ((Convert.ToDouble(totalLineas) / Convert.ToDouble(totalOperaciones)).ToString("F")),
                         ((Convert.ToDouble(totalEurosVentaLibre) / Convert.ToDouble(totalOperaciones)).ToString("F")));
                }

                msgWork += "\n";

                // The detail lists include only employees with sales today. Every list below uses
                // that same filter and differs only in its sort key.
                if (empleados.Where(item => item.totalEuros > 0).ToList().Count > 0)
                {

                    msgWork += "<datosFacturacionDetalle>\nEmpleados\n";
                    foreach (Empleado e in empleados.Where(item => item.totalEuros > 0).OrderByDescending(e => e.totalEuros).ToList())
                    {
                        msgWork += string.Format("{0} : {1}€\n", e.nombre, e.totalEuros.ToString("F"));
                    }

                    msgWork += "\nDescuentos\n";
                    // Discounts are sorted by discount amount. An employee with sales but no
                    // discount still appears, with 0.00.
                    foreach (Empleado e in empleados.Where(item => item.totalEuros > 0).OrderByDescending(e => e.totalDescuentos).ToList())
                    {
                        msgWork += string.Format("{0} : {1}€\n", e.nombre, e.totalDescuentos.ToString("F"));
                    }

                    msgWork += "\nTicket medio - operaciones - unidades\n";
                    // ticketMedio is read from each Empleado, not computed here. The line ends
                    // with prescription and over-the-counter units as receta/libre.
                    foreach (Empleado e in empleados.Where(item => item.totalEuros > 0).OrderByDescending(e => e.ticketMedio).ToList())
                    {
                        msgWork += string.Format("{0} : {1}€ - {2} - {3}/{4}\n", e.nombre, e.ticketMedio.ToString("F"), e.totalOperaciones, e.unidadesReceta, e.unidadesVentaLibre);
                    }

                    msgWork += "\nMargen medio\n";
                    foreach (Empleado e in empleados.Where(item => item.totalEuros > 0).OrderByDescending(e => e.margenMedio).ToList())
                    {
                        msgWork += e.nombre + " : " + e.margenMedio.ToString("F") + "%\n";
                    }

                    msgWork += "\nVENTA LIBRE";
                    msgWork += "\n% venta libre por ticket\n";
                    // ventaLibrePorTicket, ticketMedioVentaLibre and margenMedioVentaLibre are
                    // per-employee values, each sorted from highest to lowest.
                    foreach (Empleado e in empleados.Where(item => item.totalEuros > 0).OrderByDescending(e => e.ventaLibrePorTicket).ToList())
                    {
                        msgWork += e.nombre + " : " + e.ventaLibrePorTicket.ToString("F") + "%\n";
                    }

                    msgWork += "\nVenta libre por ticket\n";
                    foreach (Empleado e in empleados.Where(item => item.totalEuros > 0).OrderByDescending(e => e.ticketMedioVentaLibre).ToList())
                    {
                        msgWork += e.nombre + " : " + e.ticketMedioVentaLibre.ToString("F") + "€\n";
                    }

                    msgWork += "\n% margen venta libre\n";
                    foreach (Empleado e in empleados.Where(item => item.totalEuros > 0).OrderByDescending(e => e.margenMedioVentaLibre).ToList())
                    {
                        msgWork += e.nombre + " : " + e.margenMedioVentaLibre.ToString("F") + "%\n";
                    }
                    msgWork += "</datosFacturacionDetalle>";
                }
                else
                {
                    // With no employee sales, the detail tag is still written, holding only the
                    // "no data" line.
                    msgWork += "<datosFacturacionDetalle>\nNo hay datos de empleados\n</datosFacturacionDetalle>";
                }

                msgWork += "\n</datosFacturacion>";

                // The monthly section mirrors the daily one. Its values also feed the comparison
                // table at the end.
                msgWork += "<datosFacturacionMes>";
                // If the month's total is above zero, the figures without a period suffix
                // (totalEuros, totalUnidades, totalOperaciones, margenMedio and the rest) are
                // overwritten with monthly values. The comparison block later reads them as the
                // current-month figures. If the month has no sales, they keep today's values.
                if (empleados.Sum(item => item.totalEurosMes) > 0)
                {
                    totalEuros = empleados.Sum(item => item.totalEurosMes);
                    unidadesReceta = empleados.Sum(item => item.unidadesRecetaMes);
                    unidadesVentaLibre = empleados.Sum(item => item.unidadesVentaLibreMes);
                    totalUnidades = unidadesReceta + unidadesVentaLibre;
                    totalOperaciones = empleados.Sum(item => item.totalOperacionesMes);
                    totalLineas = empleados.Sum(item => item.totalLineasMes);
                    totalDescuentos = empleados.Sum(item => item.totalDescuentosMes);
                    // As with the daily figures, the monthly margins come from infoFacturacion.
                    margenMedio = infoFacturacion.margenMedioMes;
                    margenMedioVentaLibre = infoFacturacion.margenMedioVentaLibreMes;
                    // This monthly over-the-counter euros per operation is the value the
                    // comparison table compares with ticketMedioVentaLibreAnyoAnterior.
                    ticketMedioVentaLibre = Convert.ToSingle((Convert.ToDouble(empleados.Sum(item => item.totalEurosVentaLibreMes)) / Convert.ToDouble(empleados.Sum(item => item.totalOperacionesMes))));
                    // Placeholders are again out of order: {0} and {1} are the month label and
                    // year, {10} is the ticket average and {11} the margin. Arguments follow index
                    // order, so keep indices and arguments in step when editing.
                    msgWork += string.Format("<b>{0} {1}</b>\n- {2}€\n- {3}€ descuentos\n- {10}€ / ticket medio\n- {11}% margen medio\n- {4} unidades\n- {9} operaciones\n- {13} líneas / operación\n- {7}% receta ({5})\n- {8}% libre ({6})\n- {12}% margen venta libre\n- {14}€ venta libre / ticket",
                        DateTime.Now.ToString("MMMM", new CultureInfo("es-ES")).Remove(1).ToUpper() + DateTime.Now.ToString("MMMM", new CultureInfo("es-ES")).Substring(1),
                        myear,
                        totalEuros.ToString("F"),
                        totalDescuentos.ToString("F"),
                        totalUnidades,
                        unidadesReceta,
                        unidadesVentaLibre,
                        ((Convert.ToDouble(unidadesReceta) / Convert.ToDouble(totalUnidades)) * 100.0).ToString("F"),
                        ((Convert.ToDouble(unidadesVentaLibre) / Convert.ToDouble(totalUnidades)) * 100.0).ToString("F"),
                        totalOperaciones,
                        (totalEuros / totalOperaciones).ToString("F"),
                        margenMedio.ToString("F"),
                        margenMedioVentaLibre.ToString("F"),
                    ((Convert.ToDouble(totalLineas) / Convert.ToDouble(totalOperaciones)).ToString("F")),
                         ticketMedioVentaLibre.ToString("F"));
                }
                else
                {
                    // On a month with no sales this text is written without a bold month label.
                    // The variables above keep today's values, as noted earlier.
                    msgWork += "No hay datos de facturación mensuales\n";
                }

                // The monthly employee lists include only employees with sales this month,
                // regardless of today's sales.
                if (empleados.Where(item => item.totalEurosMes > 0).ToList().Count > 0)
                {

                    msgWork += "<datosFacturacionMesDetalle>\n\nEmpleados\n";
                    foreach (Empleado e in empleados.Where(item => item.totalEurosMes > 0).OrderByDescending(e => e.totalEurosMes).ToList())
                    {
                        msgWork += string.Format("{0} : {1}€\n", e.nombre, e.totalEurosMes.ToString("F"));
                    }

                    msgWork += "\nDescuentos\n";
                    foreach (Empleado e in empleados.Where(item => item.totalEurosMes > 0).OrderByDescending(e => e.totalDescuentosMes).ToList())
                    {
                        msgWork += string.Format("{0} : {1}€\n", e.nombre, e.totalDescuentosMes.ToString("F"));
                    }

                    msgWork += "\nTicket medio - operaciones - unidades\n";
                    foreach (Empleado e in empleados.Where(item => item.totalEurosMes > 0).OrderByDescending(e => e.ticketMedioMes).ToList())
                    {
                        // Same line layout as the daily list, using the *Mes fields: ticket
                        // average, operations, and prescription/over-the-counter units.
                        msgWork += string.Format("{0} : {1}€ - {2} - {3}/{4}\n", e.nombre, e.ticketMedioMes.ToString("F"), e.totalOperacionesMes, e.unidadesRecetaMes, e.unidadesVentaLibreMes);
                    }

                    msgWork += "\nMargen medio\n";
                    foreach (Empleado e in empleados.Where(item => item.totalEurosMes > 0).OrderByDescending(e => e.margenMedioMes).ToList())
                    {
                        msgWork += e.nombre + " : " + e.margenMedioMes.ToString("F") + "%\n";
                    }

                    msgWork += "\nVENTA LIBRE";
                    msgWork += "\n% venta libre por ticket\n";
                    foreach (Empleado e in empleados.Where(item => item.totalEurosMes > 0).OrderByDescending(e => e.ventaLibrePorTicketMes).ToList())
                    {
                        msgWork += e.nombre + " : " + e.ventaLibrePorTicketMes.ToString("F") + "%\n";
                    }

                    msgWork += "\nVenta libre por ticket\n";
                    foreach (Empleado e in empleados.Where(item => item.totalEurosMes > 0).OrderByDescending(e => e.ticketMedioVentaLibreMes).ToList())
                    {
                        msgWork += e.nombre + " : " + e.ticketMedioVentaLibreMes.ToString("F") + "€\n";
                    }

                    msgWork += "\n% margen venta libre\n";
                    foreach (Empleado e in empleados.Where(item => item.totalEurosMes > 0).OrderByDescending(e => e.margenMedioVentaLibreMes).ToList())
                    {
                        msgWork += e.nombre + " : " + e.margenMedioVentaLibreMes.ToString("F") + "%\n";
                    }
                    msgWork += "</datosFacturacionMesDetalle>";
                }
                else
                {
                    msgWork += "<datosFacturacionMesDetalle>\nNo hay datos de empleados\n</datosFacturacionMesDetalle>";
                }

                // The datosFacturacionMes tag closes after both the summary and the employee
                // detail.
                msgWork += "\n</datosFacturacionMes>";

                // The *AnyoAnterior variables of last year's month are assigned only here. When
                // last year's month had no sales they stay zero, and every month comparison below
                // prints "-".
                if (empleados.Sum(item => item.totalEurosAnyoAnterior) > 0)
                {
                    totalEurosAnyoAnterior = empleados.Sum(item => item.totalEurosAnyoAnterior);
                    unidadesRecetaAnyoAnterior = empleados.Sum(item => item.unidadesRecetaAnyoAnterior);
                    unidadesVentaLibreAnyoAnterior = empleados.Sum(item => item.unidadesVentaLibreAnyoAnterior);
                    totalUnidadesAnyoAnterior = unidadesRecetaAnyoAnterior + unidadesVentaLibreAnyoAnterior;
                    totalOperacionesAnyoAnterior = empleados.Sum(item => item.totalOperacionesAnyoAnterior);
                    totalLineasAnyoAnterior = empleados.Sum(item => item.totalLineasAnyoAnterior);
                    // totalDescuentos is reused again, now for last year's discounts. It is read only
                    // for printing in this block.
                    totalDescuentos = empleados.Sum(item => item.totalDescuentosAnyoAnterior);
                    // Last year's margins come from infoFacturacion, like the current ones. They
                    // are only assigned inside this branch.
                    margenMedioAnyoAnterior = infoFacturacion.margenMedioAnyoAnterior;
                    margenMedioVentaLibreAnyoAnterior = infoFacturacion.margenMedioVentaLibreAnyoAnterior;
                    // Over-the-counter euros divided by operations for last year's month. With 900
                    // € over 60 operations this is 15.
                    ticketMedioVentaLibreAnyoAnterior = Convert.ToSingle((Convert.ToDouble(empleados.Sum(item => item.totalEurosVentaLibreAnyoAnterior)) / Convert.ToDouble(empleados.Sum(item => item.totalOperacionesAnyoAnterior))));

                    // Labelled with the current month name and myear - 1, matching the month
                    // comparison header.
                    msgWork += string.Format("<datosFacturacionMesAnterior><b>{0} {1}</b>\n- {2}€\n- {3}€ descuentos\n- {10}€ / ticket medio\n- {11}% margen medio\n- {4} unidades\n- {9} operaciones\n- {13} líneas / operación\n- {7}% receta ({5})\n- {8}% libre ({6})\n- {12}% margen venta libre\n- {14}€ venta libre / ticket",
                        DateTime.Now.ToString("MMMM", new CultureInfo("es-ES")).Remove(1).ToUpper() + DateTime.Now.ToString("MMMM", new CultureInfo("es-ES")).Substring(1),
                        myear - 1,
                        totalEurosAnyoAnterior.ToString("F"),
                        totalDescuentos.ToString("F"),
                        totalUnidadesAnyoAnterior,
                        unidadesRecetaAnyoAnterior,
                        unidadesVentaLibreAnyoAnterior,
                        ((Convert.ToDouble(unidadesRecetaAnyoAnterior) / Convert.ToDouble(totalUnidadesAnyoAnterior)) * 100.0).ToString("F"),
                        ((Convert.ToDouble(unidadesVentaLibreAnyoAnterior) / Convert.ToDouble(totalUnidadesAnyoAnterior)) * 100.0).ToString("F"),
                        totalOperacionesAnyoAnterior,
                        (totalEurosAnyoAnterior / totalOperacionesAnyoAnterior).ToString("F"),
                        margenMedioAnyoAnterior.ToString("F"),
                        margenMedioVentaLibreAnyoAnterior.ToString("F"),
                    ((Convert.ToDouble(totalLineasAnyoAnterior) / Convert.ToDouble(totalOperacionesAnyoAnterior)).ToString("F")),
                        ticketMedioVentaLibreAnyoAnterior.ToString("F"));
                }
                else
                {
                    // The opening tag is written in both branches, so the single closing tag after
                    // this block matches either way.
                    msgWork += "<datosFacturacionMesAnterior>No hay datos de facturación mensuales";
                }

                msgWork += "\n</datosFacturacionMesAnterior>";

                // The yearly section has no month label and is headed only by the year.
                msgWork += "<datosFacturacionAnual>";
                // Yearly figures go into their own *Anual variables, so the monthly values kept for
                // the comparison are not touched.
                if (empleados.Sum(item => item.totalEurosAnual) > 0)
                {
                    totalEurosAnual = empleados.Sum(item => item.totalEurosAnual);
                    unidadesRecetaAnual = empleados.Sum(item => item.unidadesRecetaAnual);
                    unidadesVentaLibreAnual = empleados.Sum(item => item.unidadesVentaLibreAnual);
                    totalUnidadesAnual = unidadesRecetaAnual + unidadesVentaLibreAnual;
                    totalOperacionesAnual = empleados.Sum(item => item.totalOperacionesAnual);
                    totalLineasAnual = empleados.Sum(item => item.totalLineasAnual);
                    totalDescuentosAnual = empleados.Sum(item => item.totalDescuentosAnual);
                    margenMedioAnual = infoFacturacion.margenMedioAnual;
                    margenMedioVentaLibreAnual = infoFacturacion.margenMedioVentaLibreAnual;
                    // Over-the-counter euros per operation for the year. The table compares it
                    // with ticketMedioVentaLibreAnualAnyoAnterior.
                    ticketMedioVentaLibreAnual = Convert.ToSingle((Convert.ToDouble(empleados.Sum(item => item.totalEurosVentaLibreAnual)) / Convert.ToDouble(empleados.Sum(item => item.totalOperacionesAnual))));
                    // Placeholders {9} to {13} appear out of order, as in the monthly format. The
                    // arguments follow index order from myear to the yearly over-the-counter
                    // ticket.
                    msgWork += string.Format("\n<b>{0}</b>\n- {1}€\n- {2}€ descuentos\n- {9}€ / ticket medio\n- {10}% margen medio\n- {3} unidades\n- {8} operaciones\n- {12} líneas / operación\n- {6}% receta ({4})\n- {7}% libre ({5})\n- {11}% margen venta libre\n- {13}€ venta libre / ticket",
                        myear,
                        totalEurosAnual.ToString("F"),
                        totalDescuentosAnual.ToString("F"),
                        totalUnidadesAnual,
                        unidadesRecetaAnual,
                        unidadesVentaLibreAnual,
                        ((Convert.ToDouble(unidadesRecetaAnual) / Convert.ToDouble(totalUnidadesAnual)) * 100.0).ToString("F"),
                        ((Convert.ToDouble(unidadesVentaLibreAnual) / Convert.ToDouble(totalUnidadesAnual)) * 100.0).ToString("F"),
                        totalOperacionesAnual,
                        (totalEurosAnual / totalOperacionesAnual).ToString("F"),
                        margenMedioAnual.ToString("F"),
                        margenMedioVentaLibreAnual.ToString("F"),
                    ((Convert.ToDouble(totalLineasAnual) / Convert.ToDouble(totalOperacionesAnual)).ToString("F")),
                         ticketMedioVentaLibreAnual.ToString("F"));
                }
                else
                {
                    msgWork += "No hay datos de facturación anuales\n";
                }

                msgWork += "</datosFacturacionAnual>";


                // The *AnualAnyoAnterior variables are filled only here. When they stay zero, the
                // yearly side of each comparison prints "-".
                if (empleados.Sum(item => item.totalEurosAnualAnyoAnterior) > 0)
                {
                    totalEurosAnualAnyoAnterior= empleados.Sum(item => item.totalEurosAnualAnyoAnterior);
                    unidadesRecetaAnualAnyoAnterior = empleados.Sum(item => item.unidadesRecetaAnualAnyoAnterior);
                    unidadesVentaLibreAnualAnyoAnterior = empleados.Sum(item => item.unidadesVentaLibreAnualAnyoAnterior);
                    totalUnidadesAnualAnyoAnterior = unidadesRecetaAnualAnyoAnterior + unidadesVentaLibreAnualAnyoAnterior;
                    totalOperacionesAnualAnyoAnterior = empleados.Sum(item => item.totalOperacionesAnualAnyoAnterior);
                    totalLineasAnualAnyoAnterior = empleados.Sum(item => item.totalLineasAnualAnyoAnterior);
                    totalDescuentosAnualAnyoAnterior = empleados.Sum(item => item.totalDescuentosAnualAnyoAnterior);
                    margenMedioAnualAnyoAnterior = infoFacturacion.margenMedioAnualAnyoAnterior;
                    margenMedioVentaLibreAnualAnyoAnterior = infoFacturacion.margenMedioVentaLibreAnualAnyoAnterior;
                    ticketMedioVentaLibreAnualAnyoAnterior = Convert.ToSingle((Convert.ToDouble(empleados.Sum(item => item.totalEurosVentaLibreAnualAnyoAnterior)) / Convert.ToDouble(empleados.Sum(item => item.totalOperacionesAnualAnyoAnterior))));
                    // The opening tag datosFacturacionAnualAnyoAnterior is part of this format
                    // string and of the else text. Both paths therefore open it before the shared
                    // closing tag.
                    msgWork += string.Format("<datosFacturacionAnualAnyoAnterior>\n\n<b>{0}</b>\n- {1}€\n- {2}€ descuentos\n- {9}€ / ticket medio\n- {10}% margen medio\n- {3} unidades\n- {8} operaciones\n- {12} líneas / operación\n- {6}% receta ({4})\n- {7}% libre ({5})\n- {11}% margen venta libre\n- {13}€ venta libre / ticket",
                        myear-1,
                        totalEurosAnualAnyoAnterior.ToString("F"),
                        totalDescuentosAnualAnyoAnterior.ToString("F"),
                        totalUnidadesAnualAnyoAnterior,
                        unidadesRecetaAnualAnyoAnterior,
                        unidadesVentaLibreAnualAnyoAnterior,
                        ((Convert.ToDouble(unidadesRecetaAnualAnyoAnterior) / Convert.ToDouble(totalUnidadesAnualAnyoAnterior)) * 100.0).ToString("F"),
                        ((Convert.ToDouble(unidadesVentaLibreAnualAnyoAnterior) / Convert.ToDouble(totalUnidadesAnualAnyoAnterior)) * 100.0).ToString("F"),
                        totalOperacionesAnualAnyoAnterior,
                        (totalEurosAnualAnyoAnterior / totalOperacionesAnualAnyoAnterior).ToString("F"),
                        margenMedioAnualAnyoAnterior.ToString("F"),
                        margenMedioVentaLibreAnualAnyoAnterior.ToString("F"),
                    ((Convert.ToDouble(totalLineasAnualAnyoAnterior) / Convert.ToDouble(totalOperacionesAnualAnyoAnterior)).ToString("F")),
                         ticketMedioVentaLibreAnualAnyoAnterior.ToString("F"));
                }
                else
                {
                    msgWork += "<datosFacturacionAnualAnyoAnterior>No hay datos de facturación del año anterior";
                }

                msgWork += "\n\n</datosFacturacionAnualAnyoAnterior>";


                // Each comparison line prints the yearly change first (textAnual), then the
                // monthly change (textMes), separated by "    /  ".
                msgWork += string.Format("\n\n<datosComparativa><b>Comparativa anual/mensual {0} vs {1}</b>\n", myear, myear - 1);

                //Textos
                string textMes = "";
                // Both strings are reassigned before each comparison line is appended. Padding "-"
                // with PadRight(28) gives a 28-character placeholder, so a missing yearly value
                // keeps some spacing before the separator.
                string textAnual = "";

                // totalEuros now holds the month's total when the month had sales, so this compares
                // this month with the same month last year.
                if (totalEurosAnyoAnterior == 0)
                {
                    // Without last year's monthly euros there is no base for a relative change, so
                    // the monthly column shows "-".
                    textMes = "-";
                }
                else if (totalEuros > totalEurosAnyoAnterior)
                {
                    // Relative change against last year. With 1100 € this month and 1000 € last
                    // year, |100| / 1000 * 100 gives 10, shown as "+10.00" with iconUp.
                    mPorcentaje = (Math.Abs(totalEuros - totalEurosAnyoAnterior) / Math.Abs(totalEurosAnyoAnterior)) * 100.0f;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    // The padding width is 2 * (6 - L) + L, where L is the length of the formatted
                    // number. For 5.50, L is 4, the width is 8 and "+5.50" gets three leading
                    // spaces. For 123.45 the width is 6, shorter than the text, so nothing is
                    // added.
                    textMes = string.Format("<iconUp> {0}%", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = (Math.Abs(totalEuros - totalEurosAnyoAnterior) / Math.Abs(totalEurosAnyoAnterior)) * 100.0f;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    // The falling branch adds one to the width. For 5.50 the width is 9 and
                    // "-5.50" gets four leading spaces. Equal values land here and print as
                    // "-0.00".
                    textMes = string.Format("<iconDown> {0}%", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                // The yearly column compares the current year's euros with the previous year's,
                // using the same relative formula and padding.
                if (totalEurosAnualAnyoAnterior == 0)
                {
                    textAnual = "-";
                    textAnual = textAnual.PadRight(28);
                }
                else if (totalEurosAnual > totalEurosAnualAnyoAnterior)
                {
                    mPorcentaje = (Math.Abs(totalEurosAnual - totalEurosAnualAnyoAnterior) / Math.Abs(totalEurosAnualAnyoAnterior)) * 100.0f;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconUp> {0}%", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = (Math.Abs(totalEurosAnual - totalEurosAnualAnyoAnterior) / Math.Abs(totalEurosAnualAnyoAnterior)) * 100.0f;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconDown> {0}%", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                // Each table row is a label line, then the yearly text, the separator "    /  "
                // and the monthly text.
                msgWork += "Facturación:\n" + textAnual + "    /  " + textMes + "\n";

                if (totalEurosAnyoAnterior == 0 || totalOperacionesAnyoAnterior == 0)
                {
                    textMes = "-";
                    textAnual = textAnual.PadRight(28);
                }
                else if ((totalEuros / totalOperaciones) > (totalEurosAnyoAnterior / totalOperacionesAnyoAnterior))
                {
                    // Ticket average is euros divided by operations, compared relatively. 1260 €
                    // over 60 operations gives 21, against 1000 € over 50 operations gives 20, a
                    // 5.00 rise.
                    mPorcentaje = (Math.Abs((totalEuros / totalOperaciones) - (totalEurosAnyoAnterior / totalOperacionesAnyoAnterior)) / Math.Abs((totalEurosAnyoAnterior / totalOperacionesAnyoAnterior))) * 100.0f;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textMes = string.Format("<iconUp> {0}%", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = (Math.Abs((totalEuros / totalOperaciones) - (totalEurosAnyoAnterior / totalOperacionesAnyoAnterior)) / Math.Abs((totalEurosAnyoAnterior / totalOperacionesAnyoAnterior))) * 100.0f;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textMes = string.Format("<iconDown> {0}%", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                // Either last year's euros or last year's operations at zero makes the yearly
                // ticket comparison "-". This avoids dividing by zero.
                if (totalEurosAnualAnyoAnterior == 0 || totalOperacionesAnualAnyoAnterior == 0)
                {
                    textAnual = "-";
                    textAnual = textAnual.PadRight(28);
                }
                else if ((totalEurosAnual / totalOperacionesAnual) > (totalEurosAnualAnyoAnterior / totalOperacionesAnualAnyoAnterior))
                {
                    mPorcentaje = (Math.Abs((totalEurosAnual / totalOperacionesAnual) - (totalEurosAnualAnyoAnterior / totalOperacionesAnualAnyoAnterior)) / Math.Abs((totalEurosAnualAnyoAnterior / totalOperacionesAnualAnyoAnterior))) * 100.0f;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconUp> {0}%", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = (Math.Abs((totalEurosAnual / totalOperacionesAnual) - (totalEurosAnualAnyoAnterior / totalOperacionesAnualAnyoAnterior)) / Math.Abs((totalEurosAnualAnyoAnterior / totalOperacionesAnualAnyoAnterior))) * 100.0f;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconDown> {0}%", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                msgWork += "Ticket medio:\n" + textAnual + "    /  " + textMes + "\n";

                // Margins are compared as an absolute difference in points, not relatively. A
                // margin of 32.5 against 30 gives 2.50, still printed with a % sign.
                if (margenMedioAnyoAnterior == 0)
                {
                    textMes = "-";
                }
                else if (margenMedio > margenMedioAnyoAnterior)
                {
                    mPorcentaje = (Math.Abs(margenMedio - margenMedioAnyoAnterior));
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textMes = string.Format("<iconUp> {0}%", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = (Math.Abs(margenMedio - margenMedioAnyoAnterior));
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textMes = string.Format("<iconDown> {0}%", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                // The yearly margin uses the same absolute-point difference, between
                // margenMedioAnual and margenMedioAnualAnyoAnterior.
                if (margenMedioAnualAnyoAnterior == 0)
                {
                    textAnual = "-";
                    textAnual = textAnual.PadRight(28);
                }
                else if (margenMedioAnual > margenMedioAnualAnyoAnterior)
                {
                    mPorcentaje = (Math.Abs(margenMedioAnual - margenMedioAnualAnyoAnterior));
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconUp> {0}%", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = (Math.Abs(margenMedioAnual - margenMedioAnualAnyoAnterior));
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconDown> {0}%", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                msgWork += "Margen medio:\n" + textAnual + "    /  " + textMes + "\n";

                // Operation counts are integers. They are converted to double before dividing, so
                // 55 against 50 gives 10.00 rather than an integer quotient.
                if (totalOperacionesAnyoAnterior == 0)
                {
                    textMes = "-";
                }
                else if (totalOperaciones > totalOperacionesAnyoAnterior)
                {
                    mPorcentaje = (Convert.ToDouble(Math.Abs(totalOperaciones - totalOperacionesAnyoAnterior)) / Convert.ToDouble(Math.Abs(totalOperacionesAnyoAnterior))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textMes = string.Format("<iconUp> {0}%", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = (Convert.ToDouble(Math.Abs(totalOperaciones - totalOperacionesAnyoAnterior)) / Convert.ToDouble(Math.Abs(totalOperacionesAnyoAnterior))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textMes = string.Format("<iconDown> {0}%", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                // The yearly operation count is compared relatively against last year's yearly
                // total.
                if (totalOperacionesAnualAnyoAnterior == 0)
                {
                    textAnual = "-";
                    textAnual = textAnual.PadRight(28);
                }
                else if (totalOperacionesAnual > totalOperacionesAnualAnyoAnterior)
                {
                    mPorcentaje = (Convert.ToDouble(Math.Abs(totalOperacionesAnual - totalOperacionesAnualAnyoAnterior)) / Convert.ToDouble(Math.Abs(totalOperacionesAnualAnyoAnterior))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconUp> {0}%", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = (Convert.ToDouble(Math.Abs(totalOperacionesAnual - totalOperacionesAnualAnyoAnterior)) / Convert.ToDouble(Math.Abs(totalOperacionesAnualAnyoAnterior))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconDown> {0}%", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                msgWork += "Nº de operaciones:\n" + textAnual + "    /  " + textMes + "\n";

                // totalUnidades here is the month's prescription plus over-the-counter units when
                // the month had sales, compared with the same month last year.
                if (totalUnidadesAnyoAnterior == 0)
                {
                    textMes = "-";
                }
                else if (totalUnidades > totalUnidadesAnyoAnterior)
                {
                    mPorcentaje = (Convert.ToDouble(Math.Abs(totalUnidades - totalUnidadesAnyoAnterior)) / Convert.ToDouble(Math.Abs(totalUnidadesAnyoAnterior))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textMes = string.Format("<iconUp> {0}%", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = (Convert.ToDouble(Math.Abs(totalUnidades - totalUnidadesAnyoAnterior)) / Convert.ToDouble(Math.Abs(totalUnidadesAnyoAnterior))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textMes = string.Format("<iconDown> {0}%", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                if (totalUnidadesAnualAnyoAnterior == 0)
                {
                    textAnual = "- \n";
                    textAnual = textAnual.PadRight(28);
                }
                else if (totalUnidadesAnual > totalUnidadesAnualAnyoAnterior)
                {
                    // Same relative formula on yearly units. 1200 against 1000 gives a 20.00 rise
                    // with iconUp.
                    mPorcentaje = (Convert.ToDouble(Math.Abs(totalUnidadesAnual - totalUnidadesAnualAnyoAnterior)) / Convert.ToDouble(Math.Abs(totalUnidadesAnualAnyoAnterior))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconUp> {0}%", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = (Convert.ToDouble(Math.Abs(totalUnidadesAnual - totalUnidadesAnualAnyoAnterior)) / Convert.ToDouble(Math.Abs(totalUnidadesAnualAnyoAnterior))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconDown> {0}%", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                msgWork += "Nº de unidades:\n" + textAnual + "    /  " + textMes + "\n";

                // The recetas comparison uses prescription units: unidadesReceta against
                // unidadesRecetaAnyoAnterior for the month, and the *Anual values for the year.
                if (unidadesRecetaAnyoAnterior == 0)
                {
                    textMes = "-";
                }
                else if (unidadesReceta > unidadesRecetaAnyoAnterior)
                {
                    mPorcentaje = (Convert.ToDouble(Math.Abs(unidadesReceta - unidadesRecetaAnyoAnterior)) / Convert.ToDouble(Math.Abs(unidadesRecetaAnyoAnterior))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textMes = string.Format("<iconUp> {0}%", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = (Convert.ToDouble(Math.Abs(unidadesReceta - unidadesRecetaAnyoAnterior)) / Convert.ToDouble(Math.Abs(unidadesRecetaAnyoAnterior))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textMes = string.Format("<iconDown> {0}%", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                // The yearly prescription units are compared relatively with the previous year's,
                // or shown as "-" when that base is zero.
                if (unidadesRecetaAnualAnyoAnterior == 0)
                {
                    textAnual = "-";
                    textAnual = textAnual.PadRight(28);
                }
                else if (unidadesRecetaAnual > unidadesRecetaAnualAnyoAnterior)
                {
                    mPorcentaje = (Convert.ToDouble(Math.Abs(unidadesRecetaAnual - unidadesRecetaAnualAnyoAnterior)) / Convert.ToDouble(Math.Abs(unidadesRecetaAnualAnyoAnterior))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconUp> {0}%", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = (Convert.ToDouble(Math.Abs(unidadesRecetaAnual - unidadesRecetaAnualAnyoAnterior)) / Convert.ToDouble(Math.Abs(unidadesRecetaAnualAnyoAnterior))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconDown> {0}%", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                msgWork += "Nº de recetas:\n" + textAnual + "    /  " + textMes + "\n";

                // Over-the-counter units follow the same rules as prescription units, month and
                // year.
                if (unidadesVentaLibreAnyoAnterior == 0)
                {
                    textMes = "-";
                }
                else if (unidadesVentaLibre > unidadesVentaLibreAnyoAnterior)
                {
                    mPorcentaje = (Convert.ToDouble(Math.Abs(unidadesVentaLibre - unidadesVentaLibreAnyoAnterior)) / Convert.ToDouble(Math.Abs(unidadesVentaLibreAnyoAnterior))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textMes = string.Format("<iconUp> {0}%", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = (Convert.ToDouble(Math.Abs(unidadesVentaLibre - unidadesVentaLibreAnyoAnterior)) / Convert.ToDouble(Math.Abs(unidadesVentaLibreAnyoAnterior))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textMes = string.Format("<iconDown> {0}%", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                if (unidadesVentaLibreAnualAnyoAnterior == 0)
                {
                    textAnual = "-";
                    textAnual = textAnual.PadRight(28);
                }
                else if (unidadesVentaLibreAnual > unidadesVentaLibreAnualAnyoAnterior)
                {
                    mPorcentaje = (Convert.ToDouble(Math.Abs(unidadesVentaLibreAnual - unidadesVentaLibreAnualAnyoAnterior)) / Convert.ToDouble(Math.Abs(unidadesVentaLibreAnualAnyoAnterior))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconUp> {0}%", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = (Convert.ToDouble(Math.Abs(unidadesVentaLibreAnual - unidadesVentaLibreAnualAnyoAnterior)) / Convert.ToDouble(Math.Abs(unidadesVentaLibreAnualAnyoAnterior))) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconDown> {0}%", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                msgWork += "Nº de venta libre:\n" + textAnual + "    /  " + textMes + "\n";

                // Over-the-counter sales per ticket are compared relatively against last year's
                // ticketMedioVentaLibreAnyoAnterior, which stays zero when last year's month had no
                // data.
                if (ticketMedioVentaLibreAnyoAnterior == 0)
                {
                    textMes = "-";
                }
                else if (ticketMedioVentaLibre > ticketMedioVentaLibreAnyoAnterior)
                {
                    // Relative change of over-the-counter euros per ticket. 16.5 against 15 gives
                    // 10.00.
                    mPorcentaje = (Math.Abs(ticketMedioVentaLibre - ticketMedioVentaLibreAnyoAnterior) / Math.Abs(ticketMedioVentaLibreAnyoAnterior)) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textMes = string.Format("<iconUp> {0}%", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = (Math.Abs(ticketMedioVentaLibre - ticketMedioVentaLibreAnyoAnterior) / Math.Abs(ticketMedioVentaLibreAnyoAnterior)) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textMes = string.Format("<iconDown> {0}%", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                // The yearly value is compared with ticketMedioVentaLibreAnualAnyoAnterior, which
                // is zero when the previous year had no sales.
                if (ticketMedioVentaLibreAnualAnyoAnterior == 0)
                {
                    textAnual = "-";
                    textAnual = textAnual.PadRight(28);
                }
                else if (ticketMedioVentaLibreAnual > ticketMedioVentaLibreAnualAnyoAnterior)
                {
                    mPorcentaje = (Math.Abs(ticketMedioVentaLibreAnual - ticketMedioVentaLibreAnualAnyoAnterior) / Math.Abs(ticketMedioVentaLibreAnualAnyoAnterior)) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconUp> {0}%", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = (Math.Abs(ticketMedioVentaLibreAnual - ticketMedioVentaLibreAnualAnyoAnterior) / Math.Abs(ticketMedioVentaLibreAnualAnyoAnterior)) * 100.0;
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconDown> {0}%", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                msgWork += "Venta libre por ticket:\n" + textAnual + "    /  " + textMes + "\n";

                // Over-the-counter margin, like the overall margin, is compared as an absolute
                // difference in points.
                if (margenMedioVentaLibreAnyoAnterior == 0)
                {
                    textMes = "-";
                }
                else if (margenMedioVentaLibre > margenMedioVentaLibreAnyoAnterior)
                {
                    mPorcentaje = (Math.Abs(margenMedioVentaLibre - margenMedioVentaLibreAnyoAnterior));
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textMes = string.Format("<iconUp> {0}%", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = (Math.Abs(margenMedioVentaLibre - margenMedioVentaLibreAnyoAnterior));
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textMes = string.Format("<iconDown> {0}%", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                if (margenMedioVentaLibreAnualAnyoAnterior == 0)
                {
                    textAnual = "-";
                    textAnual = textAnual.PadRight(28);
                }
                else if (margenMedioVentaLibreAnual > margenMedioVentaLibreAnualAnyoAnterior)
                {
                    mPorcentaje = (Math.Abs(margenMedioVentaLibreAnual - margenMedioVentaLibreAnualAnyoAnterior));
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconUp> {0}%", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = (Math.Abs(margenMedioVentaLibreAnual - margenMedioVentaLibreAnualAnyoAnterior));
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconDown> {0}%", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                msgWork += "Margen venta libre:\n" + textAnual + "    /  " + textMes + "\n";




                // Last year's lines per operation are computed here as doubles. With
                // totalOperacionesAnyoAnterior at zero the quotient would be NaN or Infinity, so that
                // case is "no data" too.
                if (totalOperacionesAnyoAnterior == 0 || (Convert.ToDouble(totalLineasAnyoAnterior) / Convert.ToDouble(totalOperacionesAnyoAnterior)) == 0.0)
                {
                    textMes = "-";
                }
                else if ((Convert.ToDouble(totalLineas) / Convert.ToDouble(totalOperaciones)) > (Convert.ToDouble(totalLineasAnyoAnterior) / Convert.ToDouble(totalOperacionesAnyoAnterior)))
                {
                    // Lines per operation are compared as a plain difference, not a percentage.
                    // 2.4 against 2.1 gives 0.30.
                    mPorcentaje = Math.Abs((Convert.ToDouble(totalLineas) / Convert.ToDouble(totalOperaciones)) - (Convert.ToDouble(totalLineasAnyoAnterior) / Convert.ToDouble(totalOperacionesAnyoAnterior)));
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    // This format has no % sign after the number, unlike the other comparison
                    // rows, because the value is a difference in lines.
                    textMes = string.Format("<iconUp> {0}", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = Math.Abs((Convert.ToDouble(totalLineas) / Convert.ToDouble(totalOperaciones)) - (Convert.ToDouble(totalLineasAnyoAnterior) / Convert.ToDouble(totalOperacionesAnyoAnterior)));
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textMes = string.Format("<iconDown> {0}", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                // The yearly lines-per-operation row shows "-" when the previous year had no
                // operations or no lines.
                if (totalOperacionesAnualAnyoAnterior == 0 || (Convert.ToDouble(totalLineasAnualAnyoAnterior) / Convert.ToDouble(totalOperacionesAnualAnyoAnterior)) == 0.0)
                {
                    textAnual = "-";
                    textAnual = textAnual.PadRight(28);
                }
                else if ((Convert.ToDouble(totalLineasAnual) / Convert.ToDouble(totalOperacionesAnual)) > (Convert.ToDouble(totalLineasAnualAnyoAnterior) / Convert.ToDouble(totalOperacionesAnualAnyoAnterior)))
                {
                    mPorcentaje = Math.Abs((Convert.ToDouble(totalLineasAnual) / Convert.ToDouble(totalOperacionesAnual)) - (Convert.ToDouble(totalLineasAnualAnyoAnterior) / Convert.ToDouble(totalOperacionesAnualAnyoAnterior)));
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconUp> {0}", ("+" + mPorcentaje.ToString("F")).PadLeft(((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }
                else
                {
                    mPorcentaje = Math.Abs((Convert.ToDouble(totalLineasAnual) / Convert.ToDouble(totalOperacionesAnual)) - (Convert.ToDouble(totalLineasAnualAnyoAnterior) / Convert.ToDouble(totalOperacionesAnualAnyoAnterior)));
                    mPorcentaje = Utils.Instance.checkPorcentaje(mPorcentaje);
                    textAnual = string.Format("<iconDown> {0}", ("-" + mPorcentaje.ToString("F")).PadLeft(1 + ((6 - mPorcentaje.ToString("F").Length) * 2) + mPorcentaje.ToString("F").Length));
                }

                // The last row uses a wider separator than the others and adds no newline before
                // the closing tag.
                msgWork += "Nº de líneas / operación:\n" + textAnual + "       /  " + textMes;

                msgWork += "</datosComparativa>\n";

                // envia_info receives the whole report string and returns whether the send
                // succeeded. That boolean alone decides ult_env and the method's result.
                Data correo = new Data();

                bool ret = false;

                if (correo.envia_info(msgWork))
                {
                    // On success ult_env is 1 again, the same value set at the start.
                    ult_env = 1;
                    ret = true;
                }
                else
                {
                    // A failed send is the only path that sets ult_env to -1. An exception never
                    // reaches here.
                    ult_env = -1;
                }

                #endregion FACTURACION


                // ret is true only when envia_info returned true.
                return ret;

            }
            catch (Exception ex)
            {

                // Any exception from connecting, loading or formatting lands here. The message and
                // stack trace are logged separately.
                Utils.Instance.logError("Error al crear el mensaje");
                Utils.Instance.logError(ex.Message);
                Utils.Instance.logError(ex.StackTrace);
                // The same details are combined into one text for notifica_error, so the
                // notification carries message and stack trace together.
                string error = string.Format("Error al crear el mensaje.\n\n{0}\n\n{1}", ex.Message, ex.StackTrace);
                Utils.Instance.notifica_error(error);
                // The method reports failure without rethrowing, and ult_env keeps the value 1 set
                // at the start.
                return false;
            }


        }
        #endregion metodos
    }
}
