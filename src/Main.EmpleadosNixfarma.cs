/*
 * Rebuilds the shared empleados list and the margin fields of infoFacturacion from Oracle sales
 * and stock tables, using a fixed sequence of aggregate queries. Most of these queries are grouped
 * by the user code recorded on each sale or stock movement. Each grouped row is matched by trimmed
 * name to an Empleado already in the list, or appended as a new one, so one person gets one object
 * however many queries report them. The periods are today, the current month, the current year,
 * and the same month and year a year earlier, cut off at the day after today's date in that
 * earlier year. For each sales period the order is fixed: employee totals are assigned first, then
 * a pharmacy-wide margin query runs, then a pass over sale headers adjusts the assigned totals in
 * place.
 */
using AutoUpdaterDotNET;
using MySql.Data.MySqlClient;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Net.Mail;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;

namespace Victoria
{
    public partial class Main
    {
        #region EMPLEADOS

        /// <summary>
        /// Runs every query on the given connection, which must already be open. It reads one
        /// result set at a time and closes each reader before it builds the next command. An
        /// exception from any query ends the method partway through. By then the list has been
        /// cleared and holds only what the earlier queries wrote.
        /// </summary>
        private void setEmpleadosNixfarma(OracleConnection cnn)
        {
            // Starting from an empty list makes each Empleado a fresh object on every call. The
            // later passes that use += and -= therefore build on values written earlier in this
            // same call, not on figures left over from a previous refresh.
            empleados.Clear();
            // Every date filter is derived from this single value, which is read once. All queries
            // in one run therefore use the same day, even if the run crosses midnight. Only the
            // day, month and year are used, never the time.
            DateTime fecha = Utils.Instance.obtenerFecha();
            // Day and month are zero-padded to two digits to fit the dd/mm/yy literals built
            // below. For 5 March 2024, dia is "05", mes is "03" and anyo is 2024.
            string dia = fecha.Day.ToString().PadLeft(2, '0');
            string mes = fecha.Month.ToString().PadLeft(2, '0');
            int anyo = fecha.Year;
            // These three values describe tomorrow. With the year reduced by one, they form the
            // inclusive upper end of the year-ago windows. Taking all three from AddDays(1) keeps
            // month and year rollovers consistent. On 31 December 2024 they are "01", "01" and
            // 2025, so the cut-off is '01/01/24'. On 28 February 2025 the cut-off is '01/03/24',
            // which keeps 29 February 2024 inside the window.
            string diaSe = fecha.AddDays(1).Day.ToString().PadLeft(2, '0');
            string mesSe = fecha.AddDays(1).Month.ToString().PadLeft(2, '0');
            int anyoSe = fecha.AddDays(1).Year;
            OracleCommand comando;

            #region NEGATIVOS

            // Holds the Empleado matched to the current row. Every read loop below reuses it.
            Empleado vendedor;

            // For each user code, sums the amounts on sale rows whose units are below zero and
            // counts those rows. ABS is applied after SUM, so the net of the negative rows is
            // reported as a positive amount. COUNT only counts rows whose amount is not null. The
            // {0} placeholder receives the date condition for each period.
            string querytotalNegativos = @"SELECT USR_CODIGO AS NOMBRE, COALESCE(ABS(SUM(IMPORTE_LINEAS_E)),0) as totalNegativos, COALESCE(COUNT(IMPORTE_LINEAS_E),0) as totalNegativosUds FROM APPUL.AH_VENTAS WHERE UNIDADES < 0 AND {0} GROUP BY USR_CODIGO";
            // Uses the two-digit year, taken as Substring(2, 2) of the four-digit year. For 5
            // March 2024 this yields FECHA_FIN >= '05/03/24'. The condition is plain text spliced
            // into the SQL, so its meaning depends on how the database converts a dd/mm/yy string
            // for the comparison.
            string filtroFechaAnual = "FECHA_FIN >= '" + dia + "/" + mes + "/" + anyo.ToString().Substring(2, 2) + "'";
            string query = string.Format(querytotalNegativos, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            OracleDataReader reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    // The lambda reads the reader's current row while Find runs, so it compares
                    // against this row's name. The comparison is exact and case-sensitive after
                    // trimming. A new Empleado is added only when none is found, so each name
                    // appears at most once in the list.
                    vendedor = empleados.Find(e => e.nombre == reader["NOMBRE"].ToString().Trim());
                    if (vendedor == null)
                    {
                        vendedor = new Empleado(reader["NOMBRE"].ToString().Trim());
                        empleados.Add(vendedor);
                    }
                    // Today's figures go into the Hoy fields. The month and year-ago passes below
                    // fill their own fields on these same objects.
                    vendedor.totalNegativosHoy = Convert.ToSingle(reader["totalNegativos"]);
                    vendedor.totalNegativosUdsHoy = Convert.ToInt32(reader["totalNegativosUds"]);
                }
            }
            // Each reader is closed before the next command is created, so at most one reader is
            // open on the connection at any moment.
            reader.Close();

            // Month-to-date bound starting from the first day of the month. For 5 March 2024 it is
            // FECHA_FIN >= '01/03/24', with no upper limit.
            filtroFechaAnual = "FECHA_FIN >= '01/" + mes + "/" + anyo.ToString().Substring(2, 2) + "'";
            query = string.Format(querytotalNegativos, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    // An employee who sold nothing negative today is created here. Such an
                    // employee gets only the Mes fields from this pass.
                    vendedor = empleados.Find(e => e.nombre == reader["NOMBRE"].ToString().Trim());
                    if (vendedor == null)
                    {
                        vendedor = new Empleado(reader["NOMBRE"].ToString().Trim());
                        empleados.Add(vendedor);
                    }
                    vendedor.totalNegativosMes = Convert.ToSingle(reader["totalNegativos"]);
                    vendedor.totalNegativosUdsMes = Convert.ToInt32(reader["totalNegativosUds"]);
                }
            }
            reader.Close();
            // Covers the same month a year earlier, from its first day up to tomorrow's date in
            // that year. On 5 March 2024 this is FECHA_FIN >= '01/03/23' AND FECHA_FIN <=
            // '06/03/23'. The inclusive end on the next day means rows stamped during 5 March 2023
            // still fall inside the window when the column carries a time.
            filtroFechaAnual = "FECHA_FIN >= '01/" + mes + "/" + (anyo - 1).ToString().Substring(2, 2) + "' AND FECHA_FIN <= '" + diaSe + "/" + mesSe + "/" + (anyoSe - 1).ToString().Substring(2, 2) + "'";
            query = string.Format(querytotalNegativos, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    vendedor = empleados.Find(e => e.nombre == reader["NOMBRE"].ToString().Trim());
                    if (vendedor == null)
                    {
                        vendedor = new Empleado(reader["NOMBRE"].ToString().Trim());
                        empleados.Add(vendedor);
                    }
                    vendedor.totalNegativosAnyoAnterior = Convert.ToSingle(reader["totalNegativos"]);
                    vendedor.totalNegativosUdsAnyoAnterior = Convert.ToInt32(reader["totalNegativosUds"]);
                }
            }
            reader.Close();

            #endregion NEGATIVOS

            #region VARIACIONES ALBARANES

            // For each user code, counts stock movements of type 'CC' and sums their units as
            // absolute values. A movement of -3 and one of +2 therefore add up to 5 and count as
            // 2. The same three periods as for negative sales follow, with FECHA_MOV as the date
            // column.
            string querytotalVariacion = @"SELECT USR_CODIGO AS NOMBRE, COALESCE(SUM(ABS(UNIDADES)),0) as totalVariacion, COALESCE(COUNT(UNIDADES),0) as numeroVariaciones FROM APPUL.AC_MOVIMIENTOS WHERE TIPO_MOV = 'CC' AND {0} GROUP BY USR_CODIGO";
            // Today's bound on the movement date. For 5 March 2024 it is FECHA_MOV >= '05/03/24'.
            filtroFechaAnual = "FECHA_MOV >= '" + dia + "/" + mes + "/" + anyo.ToString().Substring(2, 2) + "'";
            query = string.Format(querytotalVariacion, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    vendedor = empleados.Find(e => e.nombre == reader["NOMBRE"].ToString().Trim());
                    if (vendedor == null)
                    {
                        vendedor = new Empleado(reader["NOMBRE"].ToString().Trim());
                        empleados.Add(vendedor);
                    }
                    vendedor.totalVariacionHoy = Convert.ToInt32(reader["totalVariacion"]);
                    vendedor.numeroVariacionesHoy = Convert.ToInt32(reader["numeroVariaciones"]);
                }
            }
            reader.Close();


            // Month-to-date bound on the movement date, from the first of the month.
            filtroFechaAnual = "FECHA_MOV >= '01/" + mes + "/" + anyo.ToString().Substring(2, 2) + "'";
            query = string.Format(querytotalVariacion, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    vendedor = empleados.Find(e => e.nombre == reader["NOMBRE"].ToString().Trim());
                    if (vendedor == null)
                    {
                        vendedor = new Empleado(reader["NOMBRE"].ToString().Trim());
                        empleados.Add(vendedor);
                    }
                    vendedor.totalVariacionMes = Convert.ToInt32(reader["totalVariacion"]);
                    vendedor.numeroVariacionesMes = Convert.ToInt32(reader["numeroVariaciones"]);
                }
            }
            reader.Close();
            // Uses the same year-ago window as the negative sales, applied to FECHA_MOV.
            filtroFechaAnual = "FECHA_MOV >= '01/" + mes + "/" + (anyo - 1).ToString().Substring(2, 2) + "' AND FECHA_MOV <='" + diaSe + "/" + mesSe + "/" + (anyoSe - 1).ToString().Substring(2, 2) + "'";
            query = string.Format(querytotalVariacion, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    vendedor = empleados.Find(e => e.nombre == reader["NOMBRE"].ToString().Trim());
                    if (vendedor == null)
                    {
                        vendedor = new Empleado(reader["NOMBRE"].ToString().Trim());
                        empleados.Add(vendedor);
                    }
                    vendedor.totalVariacionAnyoAnterior = Convert.ToInt32(reader["totalVariacion"]);
                    vendedor.numeroVariacionesAnyoAnterior = Convert.ToInt32(reader["numeroVariaciones"]);
                }
            }
            reader.Close();

            #endregion VARIACIONES ALBARANES

            #region BENEFICIO POR VENTAS  

            // Aggregates sale lines per user code for one period. A line's amount is original
            // price times units minus its discount, with a missing discount counted as 0. VS 'S'
            // and 'N' split amounts, units and ticket counts into two groups. Margin is sales
            // minus PUC_ES times units, divided by sales, times 100. Lines without a matching
            // stock row add to sales but nothing to cost, since SUM skips nulls. The WHERE test on
            // v.TIPO_OPERACION removes lines that have no sale header, despite the LEFT JOIN.
            string querytotalEuros = @"SELECT USR_CODIGO as NOMBRE, COALESCE(SUM((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0)),0) as totalEuros, COALESCE(SUM(CASE WHEN lv.VS = 'S' THEN (lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0) ELSE 0 END),0) as totalEurosReceta,COALESCE(SUM(CASE WHEN lv.VS = 'N' THEN (lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0) ELSE 0 END),0) as totalEurosVentaLibre,COALESCE(SUM(COALESCE(lv.IMP_DTO_E,0)),0) as totalDescuentos,COALESCE(COUNT(DISTINCT lv.VTA_OPERACION),0) as totalOperaciones,COALESCE(SUM(CASE WHEN lv.VS = 'S' THEN lv.UNIDADES ELSE 0 END),0) as unidadesReceta,COALESCE(SUM(CASE WHEN lv.VS = 'N' THEN lv.UNIDADES ELSE 0 END),0) as unidadesVentaLibre,COALESCE(COUNT(lv.VTA_OPERACION),0) as totalLineas,COALESCE(COUNT(DISTINCT CASE WHEN lv.VS = 'N' THEN lv.VTA_OPERACION END),0) as totalOperacionesConVentaLibre,COALESCE((SUM(((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0))) - SUM(a.PUC_ES * lv.UNIDADES)) / NULLIF((SUM(((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0)))),0)*100,0) as margenMedio, COALESCE((SUM(CASE WHEN lv.VS = 'N' THEN((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0)) END) - SUM(CASE WHEN lv.VS = 'N' THEN(a.PUC_ES * lv.UNIDADES) END)) / NULLIF(SUM(CASE WHEN lv.VS = 'N' THEN((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0)) END),0) * 100, 0) as margenMedioVentaLibre FROM APPUL.AH_VENTA_LINEAS lv LEFT JOIN APPUL.AH_VENTAS v ON (lv.VTA_OPERACION = v.OPERACION) LEFT JOIN APPUL.AC_EXISTENCIAS a ON (a.ALM_CODIGO = '1' and a.ACTUALES>=0 AND a.EMP_CODIGO = 'EMP1' AND a.ART_CODIGO = lv.ART_CODIGO) WHERE v.TIPO_OPERACION IN ('P','V') AND lv.SITUACION = 'N' AND {0} GROUP BY USR_CODIGO";
            filtroFechaAnual = "FECHA_FIN >= '" + dia + "/" + mes + "/" + anyo.ToString().Substring(2, 2) + "'";
            query = string.Format(querytotalEuros, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {                
                    vendedor = empleados.Find(e => e.nombre == reader["NOMBRE"].ToString().Trim());
                    if (vendedor == null)
                    {                    
                        vendedor = new Empleado(reader["NOMBRE"].ToString().Trim());
                        empleados.Add(vendedor);
                    }
                    // Plain assignment replaces whatever this field held, so this pass has to run
                    // before the header pass for the same window.
                    vendedor.totalEuros = Convert.ToSingle(reader["totalEuros"]);
                    vendedor.totalDescuentos = Convert.ToSingle(reader["totalDescuentos"]);
                    vendedor.totalOperaciones = Convert.ToInt32(reader["totalOperaciones"]);
                    vendedor.unidadesReceta = Convert.ToInt32(reader["unidadesReceta"]);
                    vendedor.unidadesVentaLibre = Convert.ToInt32(reader["unidadesVentaLibre"]);
                    vendedor.totalEurosReceta = Convert.ToSingle(reader["totalEurosReceta"]);
                    vendedor.totalEurosVentaLibre = Convert.ToSingle(reader["totalEurosVentaLibre"]);
                    vendedor.totalOperacionesConVentaLibre = Convert.ToInt32(reader["totalOperacionesConVentaLibre"]);
                    vendedor.totalLineas = Convert.ToInt32(reader["totalLineas"]);
                    // GetFloat reads by position, so these indices depend on the SELECT order.
                    // NOMBRE is column 0, and margenMedio and margenMedioVentaLibre are columns 10
                    // and 11. Adding or moving any column before them shifts these positions.
                    vendedor.margenMedio = reader.GetFloat(10);
                    vendedor.margenMedioVentaLibre = reader.GetFloat(11);
                    // totalOperaciones is at least 1 here, because a row exists only for a user
                    // who has a line joined to a sale header. The cast to double keeps the
                    // fraction. For example, 3 operations with free-sale lines out of 12 give
                    // 0.25, which becomes 25 after the multiplication by 100.
                    vendedor.ventaLibrePorTicket = Convert.ToSingle((double)vendedor.totalOperacionesConVentaLibre / vendedor.totalOperaciones) * 100;
                    // The ticket averages are taken now, from totalEuros as the query returned it.
                    // The header pass further down lowers totalEuros but does not recompute these
                    // averages. With 600 euros over 12 operations, ticketMedio is 50.
                    vendedor.ticketMedio = vendedor.totalEuros / vendedor.totalOperaciones;
                    vendedor.ticketMedioVentaLibre = Convert.ToSingle((double)vendedor.totalEurosVentaLibre / vendedor.totalOperaciones);
                }
            }
            reader.Close();


            // This computes the same two margins for the whole pharmacy, with no GROUP BY, so it
            // always returns exactly one row. As above, NULLIF turns a zero sales total into null
            // and COALESCE reports that margin as 0. The result goes into infoFacturacion and not
            // into any employee.
            string querymargenMedio = @"SELECT COALESCE((SUM(((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0))) - SUM(a.PUC_ES * lv.UNIDADES)) / NULLIF((SUM(((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0)))),0)*100,0) as margenMedio, COALESCE((SUM(CASE WHEN lv.VS = 'N' THEN((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0)) END) - SUM(CASE WHEN lv.VS = 'N' THEN(a.PUC_ES * lv.UNIDADES) END)) / NULLIF(SUM(CASE WHEN lv.VS = 'N' THEN((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0)) END),0) * 100, 0) as margenMedioVentaLibre FROM APPUL.AH_VENTA_LINEAS lv LEFT JOIN APPUL.AH_VENTAS v ON (lv.VTA_OPERACION = v.OPERACION) LEFT JOIN APPUL.AC_EXISTENCIAS a ON (a.ALM_CODIGO = '1' and a.ACTUALES>=0 AND a.EMP_CODIGO = 'EMP1' AND a.ART_CODIGO = lv.ART_CODIGO) WHERE v.TIPO_OPERACION IN ('P','V') AND lv.SITUACION = 'N' AND {0}";
            filtroFechaAnual = "FECHA_FIN >= '" + dia + "/" + mes + "/" + anyo.ToString().Substring(2, 2) + "'";
            query = string.Format(querymargenMedio, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    infoFacturacion.margenMedio = reader.GetFloat(0);
                    infoFacturacion.margenMedioVentaLibre = reader.GetFloat(1);
                }
            }
            reader.Close();


            // For each user code, sums two amounts straight from the sale headers: IMPORTE_VTA_E
            // as totalDescuentos and REDONDEO_E as totalRedondeos. Unlike the line query, this one
            // has no test on operation type or line state. It can therefore return users that the
            // line query did not.
            string queryotrosVariables = @"SELECT USR_CODIGO as NOMBRE,COALESCE(SUM(IMPORTE_VTA_E),0) as totalDescuentos, COALESCE(SUM(REDONDEO_E),0) as totalRedondeos FROM APPUL.AH_VENTAS WHERE {0} GROUP BY USR_CODIGO";
            filtroFechaAnual = "FECHA_FIN >= '" + dia + "/" + mes + "/" + anyo.ToString().Substring(2, 2) + "'";
            query = string.Format(queryotrosVariables, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    vendedor = empleados.Find(e => e.nombre == reader["NOMBRE"].ToString().Trim());
                    if (vendedor == null)
                    {
                        vendedor = new Empleado(reader["NOMBRE"].ToString().Trim());
                        empleados.Add(vendedor);
                    }
                    // Both sums are added to the discounts and subtracted from the sales total
                    // that the line query assigned. That is why this pass must come second: the
                    // line query uses plain assignment and would erase these changes if it ran
                    // later. Starting from totalEuros 600 and totalDescuentos 30, header sums of
                    // 20 and 0.5 leave 49.5 in discounts and 579.5 in sales. Each value goes
                    // through text before it is parsed as a float.
                    vendedor.totalDescuentos += Convert.ToSingle(reader["totalDescuentos"].ToString());
                    vendedor.totalDescuentos += Convert.ToSingle(reader["totalRedondeos"].ToString());
                    vendedor.totalEuros -= Convert.ToSingle(reader["totalDescuentos"].ToString());
                    vendedor.totalEuros -= Convert.ToSingle(reader["totalRedondeos"].ToString());
                }
            }
            reader.Close();


            // Line query for the month to date. Its results fill the Mes fields.
            filtroFechaAnual = "FECHA_FIN >= '01/" + mes + "/" + anyo.ToString().Substring(2, 2) + "'";
            query = string.Format(querytotalEuros, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    vendedor = empleados.Find(e => e.nombre == reader["NOMBRE"].ToString().Trim());
                    if (vendedor == null)
                    {
                        vendedor = new Empleado(reader["NOMBRE"].ToString().Trim());
                        empleados.Add(vendedor);
                    }
                    vendedor.totalEurosMes = Convert.ToSingle(reader["totalEuros"]);
                    vendedor.totalDescuentosMes = Convert.ToSingle(reader["totalDescuentos"]);
                    vendedor.totalOperacionesMes = Convert.ToInt32(reader["totalOperaciones"]);
                    vendedor.unidadesRecetaMes = Convert.ToInt32(reader["unidadesReceta"]);
                    vendedor.unidadesVentaLibreMes = Convert.ToInt32(reader["unidadesVentaLibre"]);
                    vendedor.totalLineasMes = Convert.ToInt32(reader["totalLineas"]);
                    // These are the same positional reads as for today, at indices 10 and 11.
                    vendedor.margenMedioMes = reader.GetFloat(10);
                    vendedor.margenMedioVentaLibreMes = reader.GetFloat(11);
                    vendedor.totalEurosVentaLibreMes = Convert.ToSingle(reader["totalEurosVentaLibre"]);
                    vendedor.totalOperacionesConVentaLibreMes = Convert.ToInt32(reader["totalOperacionesConVentaLibre"]);
                    // The month averages are also taken before the month's header pass lowers
                    // totalEurosMes. They use the month operation count, which is at least 1 for
                    // any returned row.
                    vendedor.ventaLibrePorTicketMes = Convert.ToSingle((double)vendedor.totalOperacionesConVentaLibreMes / vendedor.totalOperacionesMes) * 100;
                    vendedor.ticketMedioMes = vendedor.totalEurosMes / vendedor.totalOperacionesMes;
                    vendedor.ticketMedioVentaLibreMes = Convert.ToSingle((double)vendedor.totalEurosVentaLibreMes / vendedor.totalOperacionesMes);
                }
            }
            reader.Close();

            // Reassigns the same pharmacy-wide margin text. Its single row now describes the month
            // to date.
            querymargenMedio = @"SELECT COALESCE((SUM(((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0))) - SUM(a.PUC_ES * lv.UNIDADES)) / NULLIF((SUM(((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0)))),0)*100,0) as margenMedio, COALESCE((SUM(CASE WHEN lv.VS = 'N' THEN((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0)) END) - SUM(CASE WHEN lv.VS = 'N' THEN(a.PUC_ES * lv.UNIDADES) END)) / NULLIF(SUM(CASE WHEN lv.VS = 'N' THEN((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0)) END),0) * 100, 0) as margenMedioVentaLibre FROM APPUL.AH_VENTA_LINEAS lv LEFT JOIN APPUL.AH_VENTAS v ON (lv.VTA_OPERACION = v.OPERACION) LEFT JOIN APPUL.AC_EXISTENCIAS a ON (a.ALM_CODIGO = '1' and a.ACTUALES>=0 AND a.EMP_CODIGO = 'EMP1' AND a.ART_CODIGO = lv.ART_CODIGO) WHERE v.TIPO_OPERACION IN ('P','V') AND lv.SITUACION = 'N' AND {0}";
            filtroFechaAnual = "FECHA_FIN >= '01/" + mes + "/" + anyo.ToString().Substring(2, 2) + "'";
            query = string.Format(querymargenMedio, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    // These values go only into the Mes fields of infoFacturacion. No employee is
                    // changed.
                    infoFacturacion.margenMedioMes = reader.GetFloat(0);
                    infoFacturacion.margenMedioVentaLibreMes = reader.GetFloat(1);
                }
            }
            reader.Close();


            // Header pass for the month. It adjusts the Mes fields set by the month line query
            // above, using the same additions and subtractions as for today.
            queryotrosVariables = @"SELECT USR_CODIGO as NOMBRE,COALESCE(SUM(IMPORTE_VTA_E),0) as totalDescuentos, COALESCE(SUM(REDONDEO_E),0) as totalRedondeos FROM APPUL.AH_VENTAS WHERE {0} GROUP BY USR_CODIGO";
            filtroFechaAnual = "FECHA_FIN >= '01/" + mes + "/" + anyo.ToString().Substring(2, 2) + "'";
            query = string.Format(queryotrosVariables, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    vendedor = empleados.Find(e => e.nombre == reader["NOMBRE"].ToString().Trim());
                    if (vendedor == null)
                    {
                        vendedor = new Empleado(reader["NOMBRE"].ToString().Trim());
                        empleados.Add(vendedor);
                    }
                    vendedor.totalDescuentosMes += Convert.ToSingle(reader["totalDescuentos"].ToString());
                    vendedor.totalDescuentosMes += Convert.ToSingle(reader["totalRedondeos"].ToString());
                    vendedor.totalEurosMes -= Convert.ToSingle(reader["totalDescuentos"].ToString());
                    vendedor.totalEurosMes -= Convert.ToSingle(reader["totalRedondeos"].ToString());
                }
            }
            reader.Close();


            // Line query for the same month a year earlier. It covers the days of that month up to
            // tomorrow's date in that year, matching the year-ago windows used for negatives and
            // movements.
            filtroFechaAnual = "FECHA_FIN >= '01/" + mes + "/" + (anyo - 1).ToString().Substring(2, 2) + "' AND FECHA_FIN <= '" + diaSe + "/" + mesSe + "/" + (anyoSe - 1).ToString().Substring(2, 2) + "'";
            query = string.Format(querytotalEuros, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    vendedor = empleados.Find(e => e.nombre == reader["NOMBRE"].ToString().Trim());
                    if (vendedor == null)
                    {
                        vendedor = new Empleado(reader["NOMBRE"].ToString().Trim());
                        empleados.Add(vendedor);
                    }
                    // Results go into the AnyoAnterior fields, which are kept apart from this
                    // year's month figures on the same object.
                    vendedor.totalEurosAnyoAnterior = Convert.ToSingle(reader["totalEuros"]);
                    vendedor.totalDescuentosAnyoAnterior = Convert.ToSingle(reader["totalDescuentos"]);
                    vendedor.totalOperacionesAnyoAnterior = Convert.ToInt32(reader["totalOperaciones"]);
                    vendedor.unidadesRecetaAnyoAnterior = Convert.ToInt32(reader["unidadesReceta"]);
                    vendedor.unidadesVentaLibreAnyoAnterior = Convert.ToInt32(reader["unidadesVentaLibre"]);
                    vendedor.totalLineasAnyoAnterior = Convert.ToInt32(reader["totalLineas"]);
                    vendedor.margenMedioAnyoAnterior = reader.GetFloat(10);
                    vendedor.margenMedioVentaLibreAnyoAnterior = reader.GetFloat(11);
                    vendedor.totalEurosVentaLibreAnyoAnterior = Convert.ToSingle(reader["totalEurosVentaLibre"]);
                    vendedor.totalOperacionesConVentaLibreAnyoAnterior = Convert.ToInt32(reader["totalOperacionesConVentaLibre"]);
                    // Uses the same ratio as for today. The year-ago operation count is again at
                    // least 1 for any returned row.
                    vendedor.ventaLibrePorTicketAnyoAnterior = Convert.ToSingle((double)vendedor.totalOperacionesConVentaLibreAnyoAnterior / vendedor.totalOperacionesAnyoAnterior) * 100;
                    vendedor.ticketMedioAnyoAnterior = vendedor.totalEurosAnyoAnterior / vendedor.totalOperacionesAnyoAnterior;
                    vendedor.ticketMedioVentaLibreAnyoAnterior = Convert.ToSingle((double)vendedor.totalEurosVentaLibreAnyoAnterior / vendedor.totalOperacionesAnyoAnterior);
                }
            }
            reader.Close();

            // Pharmacy-wide margins for the year-ago month, using the same window as the line
            // query above it.
            querymargenMedio = @"SELECT COALESCE((SUM(((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0))) - SUM(a.PUC_ES * lv.UNIDADES)) / NULLIF((SUM(((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0)))),0)*100,0) as margenMedio, COALESCE((SUM(CASE WHEN lv.VS = 'N' THEN((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0)) END) - SUM(CASE WHEN lv.VS = 'N' THEN(a.PUC_ES * lv.UNIDADES) END)) / NULLIF(SUM(CASE WHEN lv.VS = 'N' THEN((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0)) END),0) * 100, 0) as margenMedioVentaLibre FROM APPUL.AH_VENTA_LINEAS lv LEFT JOIN APPUL.AH_VENTAS v ON (lv.VTA_OPERACION = v.OPERACION) LEFT JOIN APPUL.AC_EXISTENCIAS a ON (a.ALM_CODIGO = '1' and a.ACTUALES>=0 AND a.EMP_CODIGO = 'EMP1' AND a.ART_CODIGO = lv.ART_CODIGO) WHERE v.TIPO_OPERACION IN ('P','V') AND lv.SITUACION = 'N' AND {0}";
            filtroFechaAnual = "FECHA_FIN >= '01/" + mes + "/" + (anyo - 1).ToString().Substring(2, 2) + "' AND FECHA_FIN <= '" + diaSe + "/" + mesSe + "/" + (anyoSe - 1).ToString().Substring(2, 2) + "'";
            query = string.Format(querymargenMedio, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    infoFacturacion.margenMedioAnyoAnterior = reader.GetFloat(0);
                    infoFacturacion.margenMedioVentaLibreAnyoAnterior = reader.GetFloat(1);
                }
            }
            reader.Close();

            // Header pass for the year-ago month. It must follow that window's line query for the
            // same reason as the today and month passes.
            queryotrosVariables = @"SELECT USR_CODIGO as NOMBRE,COALESCE(SUM(IMPORTE_VTA_E),0) as totalDescuentos, COALESCE(SUM(REDONDEO_E),0) as totalRedondeos FROM APPUL.AH_VENTAS WHERE {0} GROUP BY USR_CODIGO";
            filtroFechaAnual = "FECHA_FIN >= '01/" + mes + "/" + (anyo - 1).ToString().Substring(2, 2) + "' AND FECHA_FIN <= '" + diaSe + "/" + mesSe + "/" + (anyoSe - 1).ToString().Substring(2, 2) + "'";
            query = string.Format(queryotrosVariables, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    vendedor = empleados.Find(e => e.nombre == reader["NOMBRE"].ToString().Trim());
                    if (vendedor == null)
                    {
                        vendedor = new Empleado(reader["NOMBRE"].ToString().Trim());
                        empleados.Add(vendedor);
                    }
                    vendedor.totalDescuentosAnyoAnterior += Convert.ToSingle(reader["totalDescuentos"].ToString());
                    vendedor.totalDescuentosAnyoAnterior += Convert.ToSingle(reader["totalRedondeos"].ToString());
                    vendedor.totalEurosAnyoAnterior -= Convert.ToSingle(reader["totalDescuentos"].ToString());
                    vendedor.totalEurosAnyoAnterior -= Convert.ToSingle(reader["totalRedondeos"].ToString());
                }
            }
            reader.Close();


            // Year-to-date window starting on 1 January. For any day in 2024 the bound is
            // FECHA_FIN >= '01/01/24'.
            filtroFechaAnual = "FECHA_FIN >= '01/01/" + anyo.ToString().Substring(2, 2) + "'";
            query = string.Format(querytotalEuros, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    vendedor = empleados.Find(e => e.nombre == reader["NOMBRE"].ToString().Trim());
                    if (vendedor == null)
                    {
                        vendedor = new Empleado(reader["NOMBRE"].ToString().Trim());
                        empleados.Add(vendedor);
                    }
                    vendedor.totalEurosAnual = Convert.ToSingle(reader["totalEuros"]);
                    vendedor.totalDescuentosAnual = Convert.ToSingle(reader["totalDescuentos"]);
                    vendedor.totalOperacionesAnual = Convert.ToInt32(reader["totalOperaciones"]);
                    vendedor.unidadesRecetaAnual = Convert.ToInt32(reader["unidadesReceta"]);
                    vendedor.unidadesVentaLibreAnual = Convert.ToInt32(reader["unidadesVentaLibre"]);
                    vendedor.totalLineasAnual = Convert.ToInt32(reader["totalLineas"]);
                    // Same positional margin reads, stored in the Anual fields.
                    vendedor.margenMedioAnual = reader.GetFloat(10);
                    vendedor.margenMedioVentaLibreAnual = reader.GetFloat(11);
                    vendedor.totalEurosVentaLibreAnual = Convert.ToSingle(reader["totalEurosVentaLibre"]);
                    vendedor.totalOperacionesConVentaLibreAnual = Convert.ToInt32(reader["totalOperacionesConVentaLibre"]);
                    // The year-to-date averages are likewise fixed before the annual header pass
                    // adjusts totalEurosAnual.
                    vendedor.ventaLibrePorTicketAnual = Convert.ToSingle((double)vendedor.totalOperacionesConVentaLibreAnual / vendedor.totalOperacionesAnual) * 100;
                    vendedor.ticketMedioAnual = vendedor.totalEurosAnual / vendedor.totalOperacionesAnual;
                    vendedor.ticketMedioVentaLibreAnual = Convert.ToSingle((double)vendedor.totalEurosVentaLibreAnual / vendedor.totalOperacionesAnual);
                }
            }
            reader.Close();

            // Pharmacy-wide margins for the year to date. They go into the Anual fields of
            // infoFacturacion.
            querymargenMedio = @"SELECT COALESCE((SUM(((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0))) - SUM(a.PUC_ES * lv.UNIDADES)) / NULLIF((SUM(((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0)))),0)*100,0) as margenMedio, COALESCE((SUM(CASE WHEN lv.VS = 'N' THEN((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0)) END) - SUM(CASE WHEN lv.VS = 'N' THEN(a.PUC_ES * lv.UNIDADES) END)) / NULLIF(SUM(CASE WHEN lv.VS = 'N' THEN((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0)) END),0) * 100, 0) as margenMedioVentaLibre FROM APPUL.AH_VENTA_LINEAS lv LEFT JOIN APPUL.AH_VENTAS v ON (lv.VTA_OPERACION = v.OPERACION) LEFT JOIN APPUL.AC_EXISTENCIAS a ON (a.ALM_CODIGO = '1' and a.ACTUALES>=0 AND a.EMP_CODIGO = 'EMP1' AND a.ART_CODIGO = lv.ART_CODIGO) WHERE v.TIPO_OPERACION IN ('P','V') AND lv.SITUACION = 'N' AND {0}";
            filtroFechaAnual = "FECHA_FIN >= '01/01/" + anyo.ToString().Substring(2, 2) + "'";
            query = string.Format(querymargenMedio, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    infoFacturacion.margenMedioAnual = reader.GetFloat(0);
                    infoFacturacion.margenMedioVentaLibreAnual = reader.GetFloat(1);
                }
            }
            reader.Close();

            // Header pass for the year to date. It adds to totalDescuentosAnual and subtracts from
            // totalEurosAnual, both of which were assigned just above.
            queryotrosVariables = @"SELECT USR_CODIGO as NOMBRE,COALESCE(SUM(IMPORTE_VTA_E),0) as totalDescuentos, COALESCE(SUM(REDONDEO_E),0) as totalRedondeos FROM APPUL.AH_VENTAS WHERE {0} GROUP BY USR_CODIGO";
            filtroFechaAnual = "FECHA_FIN >= '01/01/" + anyo.ToString().Substring(2, 2) + "'";
            query = string.Format(queryotrosVariables, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    vendedor = empleados.Find(e => e.nombre == reader["NOMBRE"].ToString().Trim());
                    if (vendedor == null)
                    {
                        vendedor = new Empleado(reader["NOMBRE"].ToString().Trim());
                        empleados.Add(vendedor);
                    }
                    vendedor.totalDescuentosAnual += Convert.ToSingle(reader["totalDescuentos"].ToString());
                    vendedor.totalDescuentosAnual += Convert.ToSingle(reader["totalRedondeos"].ToString());
                    vendedor.totalEurosAnual -= Convert.ToSingle(reader["totalDescuentos"].ToString());
                    vendedor.totalEurosAnual -= Convert.ToSingle(reader["totalRedondeos"].ToString());
                }
            }
            reader.Close();

            // Previous year up to the same date. On 5 March 2024 the window is FECHA_FIN >=
            // '01/01/23' AND FECHA_FIN <= '06/03/23'. On 31 December 2024 the end bound is
            // '01/01/24', one day into the current year.
            filtroFechaAnual = "FECHA_FIN >= '01/01/" + (anyo - 1).ToString().Substring(2, 2) + "' AND FECHA_FIN <= '" + diaSe + "/" + mesSe + "/" + (anyoSe - 1).ToString().Substring(2, 2) + "'";
            query = string.Format(querytotalEuros, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    vendedor = empleados.Find(e => e.nombre == reader["NOMBRE"].ToString().Trim());
                    if (vendedor == null)
                    {
                        vendedor = new Empleado(reader["NOMBRE"].ToString().Trim());
                        empleados.Add(vendedor);
                    }
                    vendedor.totalEurosAnualAnyoAnterior = Convert.ToSingle(reader["totalEuros"]);
                    vendedor.totalDescuentosAnualAnyoAnterior = Convert.ToSingle(reader["totalDescuentos"]);
                    vendedor.totalOperacionesAnualAnyoAnterior = Convert.ToInt32(reader["totalOperaciones"]);
                    vendedor.unidadesRecetaAnualAnyoAnterior = Convert.ToInt32(reader["unidadesReceta"]);
                    vendedor.unidadesVentaLibreAnualAnyoAnterior = Convert.ToInt32(reader["unidadesVentaLibre"]);
                    vendedor.totalLineasAnualAnyoAnterior = Convert.ToInt32(reader["totalLineas"]);
                    vendedor.margenMedioAnualAnyoAnterior = reader.GetFloat(10);
                    vendedor.margenMedioVentaLibreAnualAnyoAnterior = reader.GetFloat(11);
                    vendedor.totalEurosVentaLibreAnualAnyoAnterior = Convert.ToSingle(reader["totalEurosVentaLibre"]);
                    vendedor.totalOperacionesConVentaLibreAnualAnyoAnterior = Convert.ToInt32(reader["totalOperacionesConVentaLibre"]);
                    // Uses the same ratio and averages as the other periods. Each is computed
                    // before the header pass for this window lowers totalEurosAnualAnyoAnterior.
                    vendedor.ventaLibrePorTicketAnualAnyoAnterior = Convert.ToSingle((double)vendedor.totalOperacionesConVentaLibreAnualAnyoAnterior / vendedor.totalOperacionesAnualAnyoAnterior) * 100;
                    vendedor.ticketMedioAnualAnyoAnterior = vendedor.totalEurosAnualAnyoAnterior / vendedor.totalOperacionesAnualAnyoAnterior;
                    vendedor.ticketMedioVentaLibreAnualAnyoAnterior = Convert.ToSingle((double)vendedor.totalEurosVentaLibreAnualAnyoAnterior / vendedor.totalOperacionesAnualAnyoAnterior);
                }
            }
            reader.Close();

            // Pharmacy-wide margins for the previous year up to the same date, using the window of
            // the line query above.
            querymargenMedio = @"SELECT COALESCE((SUM(((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0))) - SUM(a.PUC_ES * lv.UNIDADES)) / NULLIF((SUM(((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0)))),0)*100,0) as margenMedio, COALESCE((SUM(CASE WHEN lv.VS = 'N' THEN((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0)) END) - SUM(CASE WHEN lv.VS = 'N' THEN(a.PUC_ES * lv.UNIDADES) END)) / NULLIF(SUM(CASE WHEN lv.VS = 'N' THEN((lv.PVP_ORIGINAL_E * lv.UNIDADES) - COALESCE(lv.IMP_DTO_E,0)) END),0) * 100, 0) as margenMedioVentaLibre FROM APPUL.AH_VENTA_LINEAS lv LEFT JOIN APPUL.AH_VENTAS v ON (lv.VTA_OPERACION = v.OPERACION) LEFT JOIN APPUL.AC_EXISTENCIAS a ON (a.ALM_CODIGO = '1' and a.ACTUALES>=0 AND a.EMP_CODIGO = 'EMP1' AND a.ART_CODIGO = lv.ART_CODIGO) WHERE v.TIPO_OPERACION IN ('P','V') AND lv.SITUACION = 'N' AND {0}";
            filtroFechaAnual = "FECHA_FIN >= '01/01/" + (anyo - 1).ToString().Substring(2, 2) + "' AND FECHA_FIN <= '" + diaSe + "/" + mesSe + "/" + (anyoSe - 1).ToString().Substring(2, 2) + "'";
            query = string.Format(querymargenMedio, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    // These are the last fields of infoFacturacion that this method writes.
                    infoFacturacion.margenMedioAnualAnyoAnterior = reader.GetFloat(0);
                    infoFacturacion.margenMedioVentaLibreAnualAnyoAnterior = reader.GetFloat(1);
                }
            }
            reader.Close();

            // Final header pass. It adjusts the AnualAnyoAnterior fields in the same way as the
            // earlier periods.
            queryotrosVariables = @"SELECT USR_CODIGO as NOMBRE,COALESCE(SUM(IMPORTE_VTA_E),0) as totalDescuentos, COALESCE(SUM(REDONDEO_E),0) as totalRedondeos FROM APPUL.AH_VENTAS WHERE {0} GROUP BY USR_CODIGO";
            filtroFechaAnual = "FECHA_FIN >= '01/01/" + (anyo - 1).ToString().Substring(2, 2) + "' AND FECHA_FIN <= '" + diaSe + "/" + mesSe + "/" + (anyoSe - 1).ToString().Substring(2, 2) + "'";
            query = string.Format(queryotrosVariables, filtroFechaAnual);
            comando = new OracleCommand(query, cnn);
            reader = comando.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    vendedor = empleados.Find(e => e.nombre == reader["NOMBRE"].ToString().Trim());
                    if (vendedor == null)
                    {
                        vendedor = new Empleado(reader["NOMBRE"].ToString().Trim());
                        empleados.Add(vendedor);
                    }
                    // After this pass, every user reported by any query is in the list. Each
                    // employee has values in the fields of the periods where they appeared; all
                    // other fields keep whatever the Empleado constructor set.
                    vendedor.totalDescuentosAnualAnyoAnterior += Convert.ToSingle(reader["totalDescuentos"].ToString());
                    vendedor.totalDescuentosAnualAnyoAnterior += Convert.ToSingle(reader["totalRedondeos"].ToString());
                    vendedor.totalEurosAnualAnyoAnterior -= Convert.ToSingle(reader["totalDescuentos"].ToString());
                    vendedor.totalEurosAnualAnyoAnterior -= Convert.ToSingle(reader["totalRedondeos"].ToString());
                }
            }
            reader.Close();
            #endregion
        }
        #endregion EMPLEADOS
    }
}
