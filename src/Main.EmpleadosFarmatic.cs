/*
 * Rebuilds the per-seller statistics in empleados and the shop-wide margins in infoFacturacion,
 * measured against the date returned by Utils.Instance.obtenerFecha. setEmpleadosFarmatic fills
 * four SQL templates, each with a {0} slot for a period condition, and runs them one after another
 * on the given connection. The first group covers negative sales and Historico variations for
 * today, this month, and the same month of the previous year up to today's day. The second group
 * covers sales for today, this month, last year's month-to-date, year-to-date and last year's
 * year-to-date, each followed by a shop-wide margin query over the same period. Each per-seller
 * row is matched by id to an existing Empleado or creates one, so a seller found by any query ends
 * up with a single entry holding every period.
 */
using System;
using System.Data.SqlClient;

namespace Victoria {
    public partial class Main {
        /// <summary>
        /// Runs sixteen commands in sequence on cnn, which must already be open. A period with no
        /// rows for a seller leaves that seller's fields for that period untouched.
        /// </summary>
        private void setEmpleadosFarmatic(SqlConnection cnn) {
            // Entries left by an earlier call are dropped first, so the list holds only sellers
            // that appear in this call's results.
            empleados.Clear();
            int empleadoId = -1;
            Empleado empleado;
            // Every period filter below is built from this one value, so all queries refer to the
            // same day even if the run crosses midnight.
            DateTime now = Utils.Instance.obtenerFecha();
            int year = now.Year;
            // SQL Server style 105 writes day and month with two digits, so padding is what lets
            // the today filters match. Without it, day 5 would produce '5-03-…', which never
            // equals '05-03-…'.
            string day = now.Day.ToString().PadLeft(2, '0');
            string month = now.Month.ToString().PadLeft(2, '0');

            // Keeps only sales whose TotalVenta is negative. The total is reported as a positive
            // amount: refunds of -10 and -5 give totalNegativos 15 and totalNegativosUds 2. The
            // inner join drops sales whose seller has no Vendedor row.
            string queryHoyNegativosEmpleado = "SELECT ve.IDVENDEDOR as empleadoId, NOMBRE, COALESCE(ABS(SUM(TotalVenta)),0) as totalNegativos, COALESCE(COUNT(TotalVenta),0) as totalNegativosUds " +
                                               "FROM Venta v " +
                                               "INNER JOIN Vendedor ve ON(v.XVend_IdVendedor = ve.IDVENDEDOR) " +
                                               "WHERE TotalVenta < 0 AND {0} " +
                                               "GROUP BY ve.IDVENDEDOR,NOMBRE;";
            // Sums absolute values, so variations of +3 and -2 give totalVariacion 5 and
            // numeroVariaciones 2. Rows with no matching Articu are also excluded, because a NULL
            // Laboratorio fails the <> '' test. Rows with seller id 0 or lower are filtered out.
            string queryHoyVariacionEmpleado = "SELECT v.IDVENDEDOR as empleadoId, NOMBRE, COALESCE(SUM(ABS(Variacion)),0) as totalVariacion, COALESCE(COUNT(Variacion),0) as numeroVariaciones " +
                                               "FROM Historico h INNER JOIN Vendedor v ON (h.XVend_IdVendedor = v.IDVENDEDOR) " +
                                               "LEFT JOIN Articu a ON (h.IdArticu = a.IdArticu) " +
                                               "WHERE Motivo = 1 AND a.Laboratorio <> '' AND h.XVend_IdVendedor > 0 AND {0} " +
                                               "GROUP BY v.IDVENDEDOR,NOMBRE";
            // The line amount is PVP * Cantidad - DescuentoLinea. Two units at 10 with a 1
            // discount give 19. A line counts as prescription when TipoAportacion is non-empty and
            // as over-the-counter when it is empty. Margin is (sales - cost) / sales * 100: sales
            // of 200 at a Puc cost of 150 give 25. NULLIF turns zero sales into NULL, and COALESCE
            // then reports the margin as 0 instead of failing on a division. As in the negatives
            // query, only sales whose seller has a row in Vendedor are grouped.
            string queryHoyVentaEmpleado = "SELECT ve.IDVENDEDOR as empleadoId,NOMBRE,COALESCE(SUM((lv.PVP * Cantidad) - lv.DescuentoLinea),0) as totalEuros, " +
                                           "COALESCE(SUM(CASE WHEN TipoAportacion <> '' THEN ((lv.PVP * lv.Cantidad) - lv.DescuentoLinea) END),0) as totalEurosReceta, " +
                                           "COALESCE(SUM(CASE WHEN TipoAportacion = '' THEN ((lv.PVP * lv.Cantidad) - lv.DescuentoLinea) END),0) as totalEurosVentaLibre, " +
                                           "COALESCE(SUM(lv.DescuentoLinea),0) as totalDescuentos, COALESCE(COUNT(DISTINCT v.IdVenta),0) as totalOperaciones, COALESCE(COUNT(lv.IdVenta),0) as totalLineas, " +
                                           "COALESCE(SUM(CASE WHEN TipoAportacion <> '' THEN Cantidad END),0) as unidadesReceta, COALESCE(SUM(CASE WHEN TipoAportacion = '' THEN Cantidad END),0) as unidadesVentaLibre," +
                                           "COALESCE(COUNT(DISTINCT CASE WHEN TipoAportacion = '' THEN lv.IdVenta END),0) as totalOperacionesConVentaLibre,COALESCE((SUM(((lv.PVP * Cantidad) - lv.DescuentoLinea)) - SUM(a.Puc * Cantidad)) / NULLIF((SUM(((lv.PVP * Cantidad) - lv.DescuentoLinea))),0)*100,0) as margenMedio," +
                                           "COALESCE((SUM(CASE WHEN TipoAportacion = '' THEN((lv.PVP * Cantidad) - lv.DescuentoLinea) END) - SUM(CASE WHEN TipoAportacion = '' THEN(a.Puc * Cantidad) END)) / NULLIF(SUM(CASE WHEN TipoAportacion = '' THEN((lv.PVP * Cantidad) - lv.DescuentoLinea) END),0) * 100, 0) as margenMedioVentaLibre, " +
                                           "COALESCE(SUM(CASE WHEN lv.Cantidad < 0 THEN lv.PVP * Cantidad * -1 END),0) as totalNegativos, COALESCE(SUM(CASE WHEN v.TotalVenta < 0 THEN 1 END),0) as totalNegativosUds " +
                                           "FROM LineaVenta lv  " +
                                           "LEFT JOIN Venta v ON(v.IdVenta = lv.IdVenta) " +
                                           "INNER JOIN Vendedor ve ON(v.XVend_IdVendedor = ve.IDVENDEDOR) " +
                                           "LEFT JOIN Articu a ON (a.IdArticu = lv.Codigo) " +
                                           "WHERE {0} GROUP BY ve.IDVENDEDOR,NOMBRE;";

            // Applies the same two margin formulas as the per-seller query, but with no GROUP BY
            // and a LEFT JOIN on Vendedor. The result therefore covers every sale line in the
            // period, whoever the seller. An aggregate without GROUP BY always yields exactly one
            // row, with 0 from COALESCE when nothing matches. Lines without an Articu match add to
            // sales but not to cost, since SUM skips their NULL Puc.
            string queryHoyVentaEmpleadoFacturacion = "SELECT COALESCE((SUM(((lv.PVP * Cantidad) - lv.DescuentoLinea)) - SUM(a.Puc * Cantidad)) / NULLIF((SUM(((lv.PVP * Cantidad) - lv.DescuentoLinea))),0)*100,0) as margenMedio," +
                                                      "COALESCE((SUM(CASE WHEN TipoAportacion = '' THEN((lv.PVP * Cantidad) - lv.DescuentoLinea) END) - SUM(CASE WHEN TipoAportacion = '' THEN(a.Puc * Cantidad) END)) / NULLIF(SUM(CASE WHEN TipoAportacion = '' THEN((lv.PVP * Cantidad) - lv.DescuentoLinea) END),0) * 100, 0) as margenMedioVentaLibre " +
                                                      "FROM LineaVenta lv  " +
                                                      "LEFT JOIN Venta v ON(v.IdVenta = lv.IdVenta) " +
                                                      "LEFT JOIN Vendedor ve ON(v.XVend_IdVendedor = ve.IDVENDEDOR) " +
                                                      "LEFT JOIN Articu a ON (a.IdArticu = lv.Codigo) " +
                                                      "WHERE {0};";
            
            // For day 5 of month 3 this becomes CONVERT(...) = '05-03-' followed by the four-digit
            // year. The match is a text comparison against the formatted FechaHora.
            string query = String.Format("CONVERT(VARCHAR(10), FechaHora, 105) = '{0}-{1}-{2}'", day, month, year);
            string queryFormateada = String.Format(queryHoyNegativosEmpleado, query);
            // CommandTimeout is in seconds, so each of these queries may run for up to 90 seconds
            // before the command fails.
            SqlCommand cmd = new SqlCommand(queryFormateada, cnn) {CommandTimeout = 90};
            SqlDataReader rdr = cmd.ExecuteReader();
            // With no qualifying sellers, nothing is assigned and the loop is skipped.
            if (rdr.HasRows) {
                while (rdr.Read()) {
                    empleadoId = Convert.ToInt32(rdr["empleadoId"]);
                    // Find-or-create by id keeps one Empleado per seller across all sixteen result
                    // sets. Find is a linear search of the list for each row.
                    empleado = empleados.Find(e => e.id == empleadoId);
                    if (empleado == null) {
                        empleado = new Empleado(empleadoId);
                        // The name comes from whichever query first returns this seller; later
                        // queries only fill numbers.
                        empleado.nombre = rdr["NOMBRE"].ToString().Trim();
                        empleados.Add(empleado);
                    }

                    // These two fields are overwritten on each call, but only for sellers returned
                    // by this query.
                    empleado.totalNegativosHoy = Convert.ToSingle(rdr["totalNegativos"]);
                    empleado.totalNegativosUdsHoy = Convert.ToInt32(rdr["totalNegativosUds"]);
                }
            }

            // Only one open reader is allowed per connection unless MARS is enabled, so each
            // reader is closed before the next ExecuteReader on cnn.
            rdr.Close();

            // Historico is filtered on its Fecha column rather than FechaHora, using the same
            // dd-mm-yyyy text match.
            query = String.Format("CONVERT(VARCHAR(10), Fecha, 105) = '{0}-{1}-{2}'", day, month, year);
            queryFormateada = String.Format(queryHoyVariacionEmpleado, query);
            cmd = new SqlCommand(queryFormateada, cnn) { CommandTimeout = 90 };
            rdr = cmd.ExecuteReader();
            if (rdr.HasRows) {
                while (rdr.Read()) {
                    empleadoId = Convert.ToInt32(rdr["empleadoId"]);
                    empleado = empleados.Find(e => e.id == empleadoId);
                    if (empleado == null) {
                        empleado = new Empleado(empleadoId);
                        empleado.nombre = rdr["NOMBRE"].ToString().Trim();
                        empleados.Add(empleado);
                    }

                    empleado.totalVariacionHoy = Convert.ToInt32(rdr["totalVariacion"]);
                    empleado.numeroVariacionesHoy = Convert.ToInt32(rdr["numeroVariaciones"]);
                }
            }

            rdr.Close();

            // The padded month goes in unquoted, so "03" reaches SQL as the number 3. The month is
            // chosen through the Ejercicio and Mes columns rather than the sale timestamp.
            query = String.Format("Ejercicio = {0} AND Mes = {1}", year, month);
            queryFormateada = String.Format(queryHoyNegativosEmpleado, query);
            cmd = new SqlCommand(queryFormateada, cnn) {CommandTimeout = 90};
            rdr = cmd.ExecuteReader();
            if (rdr.HasRows) {
                while (rdr.Read()) {
                    empleadoId = Convert.ToInt32(rdr["empleadoId"]);
                    empleado = empleados.Find(e => e.id == empleadoId);
                    if (empleado == null) {
                        empleado = new Empleado(empleadoId);
                        empleado.nombre = rdr["NOMBRE"].ToString().Trim();
                        empleados.Add(empleado);
                    }

                    empleado.totalNegativosMes = Convert.ToSingle(rdr["totalNegativos"]);
                    empleado.totalNegativosUdsMes = Convert.ToInt32(rdr["totalNegativosUds"]);
                }
            }

            rdr.Close();

            // MONTH and YEAR return integers, and SQL Server converts the quoted '03' and the year
            // string to numbers before comparing them.
            query = String.Format("MONTH(Fecha) = '{0}' AND YEAR(Fecha) = '{1}'", month, year);
            queryFormateada = String.Format(queryHoyVariacionEmpleado, query);
            cmd = new SqlCommand(queryFormateada, cnn) { CommandTimeout = 90 };
            rdr = cmd.ExecuteReader();
            if (rdr.HasRows) {
                while (rdr.Read()) {
                    empleadoId = Convert.ToInt32(rdr["empleadoId"]);
                    empleado = empleados.Find(e => e.id == empleadoId);
                    if (empleado == null) {
                        empleado = new Empleado(empleadoId);
                        empleado.nombre = rdr["NOMBRE"].ToString().Trim();
                        empleados.Add(empleado);
                    }

                    empleado.totalVariacionMes = Convert.ToInt32(rdr["totalVariacion"]);
                    empleado.numeroVariacionesMes = Convert.ToInt32(rdr["numeroVariaciones"]);
                }
            }

            rdr.Close();

            // This selects the same month of the previous year, limited to days up to today's
            // number. On day 15, it covers days 1 to 15 of that month last year. Year and month
            // come from Ejercicio and Mes, and the day comes from FechaHora.
            query = String.Format("Ejercicio = {0} AND Mes = {1} AND DAY(FechaHora) <= {2}", year-1, month, day);
            queryFormateada = String.Format(queryHoyNegativosEmpleado, query);
            cmd = new SqlCommand(queryFormateada, cnn) {CommandTimeout = 90};
            rdr = cmd.ExecuteReader();
            if (rdr.HasRows) {
                while (rdr.Read()) {
                    empleadoId = Convert.ToInt32(rdr["empleadoId"]);
                    empleado = empleados.Find(e => e.id == empleadoId);
                    if (empleado == null) {
                        empleado = new Empleado(empleadoId);
                        empleado.nombre = rdr["NOMBRE"].ToString().Trim();
                        empleados.Add(empleado);
                    }

                    empleado.totalNegativosAnyoAnterior = Convert.ToSingle(rdr["totalNegativos"]);
                    empleado.totalNegativosUdsAnyoAnterior = Convert.ToInt32(rdr["totalNegativosUds"]);
                }
            }

            rdr.Close();

            // This is the Historico equivalent of the previous-year month-to-date window above,
            // taking all three parts from Fecha.
            query = String.Format("MONTH(Fecha) = '{0}' AND YEAR(Fecha) = '{1}' AND DAY(Fecha) <= {2}", month, year-1, day);
            queryFormateada = String.Format(queryHoyVariacionEmpleado, query);
            cmd = new SqlCommand(queryFormateada, cnn) { CommandTimeout = 90 };
            rdr = cmd.ExecuteReader();
            if (rdr.HasRows) {
                while (rdr.Read()) {
                    empleadoId = Convert.ToInt32(rdr["empleadoId"]);
                    empleado = empleados.Find(e => e.id == empleadoId);
                    if (empleado == null) {
                        empleado = new Empleado(empleadoId);
                        empleado.nombre = rdr["NOMBRE"].ToString().Trim();
                        empleados.Add(empleado);
                    }

                    empleado.totalVariacionAnyoAnterior = Convert.ToInt32(rdr["totalVariacion"]);
                    empleado.numeroVariacionesAnyoAnterior = Convert.ToInt32(rdr["numeroVariaciones"]);
                }
            }

            rdr.Close();

            // Per-seller sales for today, using the same text match on FechaHora as the negatives
            // query.
            query = String.Format("CONVERT(VARCHAR(10), FechaHora, 105) ='{0}-{1}-{2}'", day, month, year);
            queryFormateada = String.Format(queryHoyVentaEmpleado, query);
            cmd = new SqlCommand(queryFormateada, cnn) { CommandTimeout = 90 };
            rdr = cmd.ExecuteReader();
            if (rdr.HasRows) {
                while (rdr.Read()) {
                    empleadoId = Convert.ToInt32(rdr["empleadoId"]);
                    empleado = empleados.Find(e => e.id == empleadoId);
                    if (empleado == null) {
                        empleado = new Empleado(empleadoId);
                        empleado.nombre = rdr["NOMBRE"].ToString().Trim();
                        empleados.Add(empleado);
                    }

                    // Each monetary column arrives as 0 rather than NULL thanks to COALESCE in the
                    // query, so the conversions do not meet DBNull.
                    empleado.totalEuros = Convert.ToSingle(rdr["totalEuros"]);
                    empleado.totalDescuentos = Convert.ToSingle(rdr["totalDescuentos"]);
                    empleado.totalOperaciones = Convert.ToInt32(rdr["totalOperaciones"]);
                    empleado.totalLineas = Convert.ToInt32(rdr["totalLineas"]);
                    // Lines whose TipoAportacion is NULL fail both the <> '' and = '' tests. They
                    // appear in neither receta nor venta-libre units or euros, but they still
                    // count in totalEuros and totalLineas.
                    empleado.unidadesReceta = Convert.ToInt32(rdr["unidadesReceta"]);
                    empleado.unidadesVentaLibre = Convert.ToInt32(rdr["unidadesVentaLibre"]);
                    empleado.totalEurosReceta = Convert.ToSingle(rdr["totalEurosReceta"]);
                    empleado.totalEurosVentaLibre = Convert.ToSingle(rdr["totalEurosVentaLibre"]);
                    // Counts distinct sales with at least one venta-libre line. A sale mixing both
                    // kinds counts here and in totalOperaciones.
                    empleado.totalOperacionesConVentaLibre = Convert.ToInt32(rdr["totalOperacionesConVentaLibre"]);
                    empleado.margenMedio = Convert.ToSingle(rdr["margenMedio"]);
                    empleado.margenMedioVentaLibre = Convert.ToSingle(rdr["margenMedioVentaLibre"]);

                    // A row exists only if at least one line joined to a Venta with a Vendedor, so
                    // totalOperaciones is at least 1 here. For example, 4 of 10 tickets with
                    // venta-libre lines give 40.
                    empleado.ventaLibrePorTicket = Convert.ToSingle((double) empleado.totalOperacionesConVentaLibre / empleado.totalOperaciones) * 100;
                    // Average spend per distinct sale: 250 in totalEuros over 10 operations gives
                    // 25.
                    empleado.ticketMedio = empleado.totalEuros / empleado.totalOperaciones;
                    // The divisor is all operations, not just those with venta-libre lines: 60 of
                    // venta-libre euros over 10 tickets gives 6.
                    empleado.ticketMedioVentaLibre = Convert.ToSingle((double) empleado.totalEurosVentaLibre / empleado.totalOperaciones);
                }
            }

            rdr.Close();

            query = String.Format("CONVERT(VARCHAR(10), FechaHora, 105) ='{0}-{1}-{2}'", day, month, year);
            // Shop-wide margins for today over the same filter. The single aggregate row is read
            // once into infoFacturacion.
            queryFormateada = String.Format(queryHoyVentaEmpleadoFacturacion, query);
            cmd = new SqlCommand(queryFormateada, cnn) { CommandTimeout = 90 };
            rdr = cmd.ExecuteReader();
            if (rdr.HasRows) {
                while (rdr.Read()) {
                    // These values are computed from total sales and cost across all lines, not as
                    // an average of the per-seller margins.
                    infoFacturacion.margenMedio = Convert.ToSingle(rdr["margenMedio"]);
                    infoFacturacion.margenMedioVentaLibre =
                        Convert.ToSingle(rdr["margenMedioVentaLibre"]);
                }
            }

            rdr.Close();

            // This is the current month by Ejercicio and Mes, with no day limit, so any rows
            // already stored later in the month are included.
            query = String.Format("Ejercicio = {0} AND mes = {1}", year, month);
            queryFormateada = String.Format(queryHoyVentaEmpleado, query);
            cmd = new SqlCommand(queryFormateada, cnn) {CommandTimeout = 90};
            rdr = cmd.ExecuteReader();
            if (rdr.HasRows) {
                while (rdr.Read()) {
                    empleadoId = Convert.ToInt32(rdr["empleadoId"]);
                    empleado = empleados.Find(e => e.id == empleadoId);
                    if (empleado == null) {
                        empleado = new Empleado(empleadoId);
                        empleado.nombre = rdr["NOMBRE"].ToString().Trim();
                        empleados.Add(empleado);
                    }

                    empleado.totalEurosMes = Convert.ToSingle(rdr["totalEuros"]);
                    empleado.totalDescuentosMes = Convert.ToSingle(rdr["totalDescuentos"]);
                    empleado.totalOperacionesMes = Convert.ToInt32(rdr["totalOperaciones"]);
                    empleado.totalLineasMes = Convert.ToInt32(rdr["totalLineas"]);
                    empleado.unidadesRecetaMes = Convert.ToInt32(rdr["unidadesReceta"]);
                    empleado.unidadesVentaLibreMes = Convert.ToInt32(rdr["unidadesVentaLibre"]);
                    empleado.margenMedioMes = Convert.ToSingle(rdr["margenMedio"]);
                    empleado.margenMedioVentaLibreMes = Convert.ToSingle(rdr["margenMedioVentaLibre"]);
                    empleado.totalEurosVentaLibreMes = Convert.ToSingle(rdr["totalEurosVentaLibre"]);
                    empleado.totalOperacionesConVentaLibreMes =
                        Convert.ToInt32(rdr["totalOperacionesConVentaLibre"]);

                    // These are the same derived ratios as for today, now using the month counts.
                    // totalOperacionesMes is at least 1 for any returned row.
                    empleado.ventaLibrePorTicketMes =
                        Convert.ToSingle((double) empleado.totalOperacionesConVentaLibreMes /
                                         empleado.totalOperacionesMes) * 100;
                    empleado.ticketMedioMes =
                        empleado.totalEurosMes / empleado.totalOperacionesMes;
                    empleado.ticketMedioVentaLibreMes =
                        Convert.ToSingle((double) empleado.totalEurosVentaLibreMes / empleado.totalOperacionesMes);

                }
            }

            rdr.Close();

            // Shop-wide margins for the current month, stored in the Mes fields of
            // infoFacturacion.
            query = String.Format("Ejercicio = {0} AND mes = {1}", year, month);
            queryFormateada = String.Format(queryHoyVentaEmpleadoFacturacion, query);
            cmd = new SqlCommand(queryFormateada, cnn) { CommandTimeout = 90 };
            rdr = cmd.ExecuteReader();
            if (rdr.HasRows) {
                while (rdr.Read()) {
                    infoFacturacion.margenMedioMes = Convert.ToSingle(rdr["margenMedio"]);
                    infoFacturacion.margenMedioVentaLibreMes =
                        Convert.ToSingle(rdr["margenMedioVentaLibre"]);
                }
            }

            rdr.Close();

            // Last year's month-to-date window, using the same shape as the previous-year
            // negatives filter. The resulting totals can be compared with this month so far.
            query = String.Format("Ejercicio = {0} AND mes = {1} AND DAY(FechaHora) <= {2}", year-1, month, day);
            queryFormateada = String.Format(queryHoyVentaEmpleado, query);
            cmd = new SqlCommand(queryFormateada, cnn) {CommandTimeout = 90};
            rdr = cmd.ExecuteReader();
            if (rdr.HasRows) {
                while (rdr.Read()) {
                    empleadoId = Convert.ToInt32(rdr["empleadoId"]);
                    empleado = empleados.Find(e => e.id == empleadoId);
                    if (empleado == null) {
                        empleado = new Empleado(empleadoId);
                        empleado.nombre = rdr["NOMBRE"].ToString().Trim();
                        empleados.Add(empleado);
                    }

                    // These fields mirror the month set, but for the previous-year window.
                    empleado.totalEurosAnyoAnterior = Convert.ToSingle(rdr["totalEuros"]);
                    empleado.totalDescuentosAnyoAnterior = Convert.ToSingle(rdr["totalDescuentos"]);
                    empleado.totalOperacionesAnyoAnterior =
                        Convert.ToInt32(rdr["totalOperaciones"]);
                    empleado.totalLineasAnyoAnterior = Convert.ToInt32(rdr["totalLineas"]);
                    empleado.unidadesRecetaAnyoAnterior = Convert.ToInt32(rdr["unidadesReceta"]);
                    empleado.unidadesVentaLibreAnyoAnterior = Convert.ToInt32(rdr["unidadesVentaLibre"]);
                    empleado.margenMedioAnyoAnterior = Convert.ToSingle(rdr["margenMedio"]);
                    empleado.margenMedioVentaLibreAnyoAnterior =
                        Convert.ToSingle(rdr["margenMedioVentaLibre"]);
                    empleado.totalEurosVentaLibreAnyoAnterior =
                        Convert.ToSingle(rdr["totalEurosVentaLibre"]);
                    empleado.totalOperacionesConVentaLibreAnyoAnterior =
                        Convert.ToInt32(rdr["totalOperacionesConVentaLibre"]);
                    // These are the ratio formulas again. The joins guarantee a non-zero operation
                    // count for each returned seller.
                    empleado.ventaLibrePorTicketAnyoAnterior =
                        Convert.ToSingle((double) empleado.totalOperacionesConVentaLibreAnyoAnterior /
                                         empleado.totalOperacionesAnyoAnterior) * 100;
                    empleado.ticketMedioAnyoAnterior = empleado.totalEurosAnyoAnterior /
                                                       empleado.totalOperacionesAnyoAnterior;
                    empleado.ticketMedioVentaLibreAnyoAnterior =
                        Convert.ToSingle((double) empleado.totalEurosVentaLibreAnyoAnterior /
                                         empleado.totalOperacionesAnyoAnterior);
                }
            }

            rdr.Close();

            // Shop-wide margins for last year's month-to-date window.
            query = String.Format("Ejercicio = {0} AND mes = {1} AND DAY(FechaHora) <= {2}", year - 1, month, day);
            queryFormateada = String.Format(queryHoyVentaEmpleadoFacturacion, query);
            cmd = new SqlCommand(queryFormateada, cnn) { CommandTimeout = 90 };
            rdr = cmd.ExecuteReader();
            if (rdr.HasRows) {
                while (rdr.Read()) {
                    infoFacturacion.margenMedioAnyoAnterior = Convert.ToSingle(rdr["margenMedio"]);
                    infoFacturacion.margenMedioVentaLibreAnyoAnterior =
                        Convert.ToSingle(rdr["margenMedioVentaLibre"]);
                }
            }

            rdr.Close();

            // Year-to-date: on day 15 of month 3, this keeps months 1 and 2 in full plus days 1 to
            // 15 of month 3. The same day and month are used unquoted, as in the other Ejercicio
            // filters.
            query = String.Format("Ejercicio = {0} AND (mes < {1} OR (mes = {1} AND DAY(FechaHora) <= {2}))", year, month, day);
            queryFormateada = String.Format(queryHoyVentaEmpleado, query);
            cmd = new SqlCommand(queryFormateada, cnn) {CommandTimeout = 90};
            rdr = cmd.ExecuteReader();
            if (rdr.HasRows) {
                while (rdr.Read()) {
                    empleadoId = Convert.ToInt32(rdr["empleadoId"]);
                    empleado = empleados.Find(e => e.id == empleadoId);
                    if (empleado == null) {
                        empleado = new Empleado(empleadoId);
                        empleado.nombre = rdr["NOMBRE"].ToString().Trim();
                        empleados.Add(empleado);
                    }

                    // These fields mirror the month set, filled from the year-to-date totals.
                    empleado.totalEurosAnual = Convert.ToSingle(rdr["totalEuros"]);
                    empleado.totalDescuentosAnual = Convert.ToSingle(rdr["totalDescuentos"]);
                    empleado.totalOperacionesAnual = Convert.ToInt32(rdr["totalOperaciones"]);
                    empleado.totalLineasAnual = Convert.ToInt32(rdr["totalLineas"]);
                    empleado.unidadesRecetaAnual = Convert.ToInt32(rdr["unidadesReceta"]);
                    empleado.unidadesVentaLibreAnual = Convert.ToInt32(rdr["unidadesVentaLibre"]);
                    empleado.margenMedioAnual = Convert.ToSingle(rdr["margenMedio"]);
                    empleado.margenMedioVentaLibreAnual = Convert.ToSingle(rdr["margenMedioVentaLibre"]);
                    empleado.totalEurosVentaLibreAnual = Convert.ToSingle(rdr["totalEurosVentaLibre"]);
                    empleado.totalOperacionesConVentaLibreAnual =
                        Convert.ToInt32(rdr["totalOperacionesConVentaLibre"]);
                    // This is the same ratio and average-ticket arithmetic, applied to the
                    // year-to-date operation count.
                    empleado.ventaLibrePorTicketAnual =
                        Convert.ToSingle((double) empleado.totalOperacionesConVentaLibreAnual /
                                         empleado.totalOperacionesAnual) * 100;
                    empleado.ticketMedioAnual =
                        empleado.totalEurosAnual / empleado.totalOperacionesAnual;
                    empleado.ticketMedioVentaLibreAnual =
                        Convert.ToSingle((double) empleado.totalEurosVentaLibreAnual / empleado.totalOperacionesAnual);
                }
            }

            rdr.Close();

            // Shop-wide margins for the year-to-date window, stored in the Anual fields.
            query = String.Format("Ejercicio = {0} AND (mes < {1} OR (mes = {1} AND DAY(FechaHora) <= {2}))", year, month, day);
            queryFormateada = String.Format(queryHoyVentaEmpleadoFacturacion, query);
            cmd = new SqlCommand(queryFormateada, cnn) { CommandTimeout = 90 };
            rdr = cmd.ExecuteReader();
            if (rdr.HasRows) {
                while (rdr.Read()) {
                    infoFacturacion.margenMedioAnual = Convert.ToSingle(rdr["margenMedio"]);
                    infoFacturacion.margenMedioVentaLibreAnual =
                        Convert.ToSingle(rdr["margenMedioVentaLibre"]);
                }
            }

            rdr.Close();

            // The same year-to-date shape is shifted back one year, so both years stop at the same
            // day and month.
            query = String.Format("Ejercicio = {0} AND (mes < {1} OR (mes = {1} AND DAY(FechaHora) <= {2}))", year-1, month, day);
            queryFormateada = String.Format(queryHoyVentaEmpleado, query);
            cmd = new SqlCommand(queryFormateada, cnn) {CommandTimeout = 90};
            rdr = cmd.ExecuteReader();
            if (rdr.HasRows) {
                while (rdr.Read()) {
                    empleadoId = Convert.ToInt32(rdr["empleadoId"]);
                    empleado = empleados.Find(e => e.id == empleadoId);
                    if (empleado == null) {
                        empleado = new Empleado(empleadoId);
                        empleado.nombre = rdr["NOMBRE"].ToString().Trim();
                        empleados.Add(empleado);
                    }

                    // These are the last per-seller assignments. After this loop, each seller's
                    // fields for every period have been filled or left as they were.
                    empleado.totalEurosAnualAnyoAnterior = Convert.ToSingle(rdr["totalEuros"]);
                    empleado.totalDescuentosAnualAnyoAnterior =
                        Convert.ToSingle(rdr["totalDescuentos"]);
                    empleado.totalOperacionesAnualAnyoAnterior =
                        Convert.ToInt32(rdr["totalOperaciones"]);
                    empleado.totalLineasAnualAnyoAnterior = Convert.ToInt32(rdr["totalLineas"]);
                    empleado.unidadesRecetaAnualAnyoAnterior = Convert.ToInt32(rdr["unidadesReceta"]);
                    empleado.unidadesVentaLibreAnualAnyoAnterior =
                        Convert.ToInt32(rdr["unidadesVentaLibre"]);
                    empleado.margenMedioAnualAnyoAnterior = Convert.ToSingle(rdr["margenMedio"]);
                    empleado.margenMedioVentaLibreAnualAnyoAnterior =
                        Convert.ToSingle(rdr["margenMedioVentaLibre"]);
                    empleado.totalEurosVentaLibreAnualAnyoAnterior =
                        Convert.ToSingle(rdr["totalEurosVentaLibre"]);
                    empleado.totalOperacionesConVentaLibreAnualAnyoAnterior =
                        Convert.ToInt32(rdr["totalOperacionesConVentaLibre"]);
                    // These are the ratios for the previous year's year-to-date window. As before,
                    // each returned row has at least one operation.
                    empleado.ventaLibrePorTicketAnualAnyoAnterior =
                        Convert.ToSingle((double) empleado.totalOperacionesConVentaLibreAnualAnyoAnterior /
                                         empleado.totalOperacionesAnualAnyoAnterior) * 100;
                    empleado.ticketMedioAnualAnyoAnterior =
                        empleado.totalEurosAnualAnyoAnterior /
                        empleado.totalOperacionesAnualAnyoAnterior;
                    empleado.ticketMedioVentaLibreAnualAnyoAnterior =
                        Convert.ToSingle((double) empleado.totalEurosVentaLibreAnualAnyoAnterior /
                                         empleado.totalOperacionesAnualAnyoAnterior);
                }
            }

            rdr.Close();

            // Shop-wide margins for the previous year's year-to-date window. This is the final
            // command on cnn in this method.
            query = String.Format("Ejercicio = {0} AND (mes < {1} OR (mes = {1} AND DAY(FechaHora) <= {2}))", year-1, month, day);
            queryFormateada = String.Format(queryHoyVentaEmpleadoFacturacion, query);
            cmd = new SqlCommand(queryFormateada, cnn) { CommandTimeout = 90 };
            rdr = cmd.ExecuteReader();
            if (rdr.HasRows) {
                while (rdr.Read()) {
                    infoFacturacion.margenMedioAnualAnyoAnterior = Convert.ToSingle(rdr["margenMedio"]);
                    infoFacturacion.margenMedioVentaLibreAnualAnyoAnterior =
                        Convert.ToSingle(rdr["margenMedioVentaLibre"]);
                }
            }

            // This closes the last reader. The connection stays open and is still owned by the
            // caller.
            rdr.Close();
        }
    }
}
