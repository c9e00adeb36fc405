/*
 * Fills the shared `empleados` list with per-employee counter statistics read from a MySQL
 * database, and stores shop-wide margin percentages in `infoFacturacion`. It covers five periods:
 * today, the current month, the same month one year earlier up to today's day number, the year to
 * date, and the previous year to the same day. Every query runs in turn on the one connection, and
 * each reader is closed before the next command runs. Rows are matched to employees by id, and an
 * `Empleado` is created the first time an id shows up. Within each period, the line-based sales
 * query must run before the receipt-discount query, because the discount query adds to the value
 * the sales query set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using MySql.Data.MySqlClient;
using AutoUpdaterDotNET;
using System.Timers;
using System.Security.Principal;
using System.Security.Claims;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Data.Common;
using System.Net.Mail;
using System.Media;

namespace Victoria
{
    public partial class Main
    {
        /// <summary>
        /// Needs an open `cnn`, because `ExecuteReader` fails on a closed connection. The method
        /// opens and closes nothing itself. It runs nearly thirty queries and ends with `empleados`
        /// holding one entry per employee id found by any of the grouped queries. Fields a query
        /// never reaches for that employee keep whatever the `Empleado` constructor gave them.
        /// </summary>
        private void setEmpleadosFarmanager(MySqlConnection cnn)
        {
            // The list is rebuilt on every call. An employee who appears in none of the queries
            // below is no longer in the list after the call, even if an earlier call added them.
            empleados.Clear();
            Empleado E;
            // The date is read once, and every period below is taken from this one value. That
            // keeps all queries on the same day even if the call runs past midnight.
            DateTime HOY = Utils.Instance.obtenerFecha();
            int anyo = HOY.Year;
            // Day and month are padded to two digits, so day 5 becomes "05" and month 3 becomes
            // "03". These strings build `@fecha` as year-03-05, and they are also bound as the
            // `@mes` and `@dia` parameters below.
            String dia = HOY.Day.ToString().PadLeft(2, '0');
            String mes = HOY.Month.ToString().PadLeft(2, '0');
            // Reused by every loop. It only holds the id of the row being read at the time.
            int empleadoId = -1;
            String Query;
            // Negative receipt amounts for today, per employee, from `ges301` rows that pass the
            // `ntipo` and `cnombre` filters. The inner join to `empleado` drops receipts whose
            // employee id has no row there.
            Query = "SELECT idempleado as empleadoId, cempleado as NOMBRE, COALESCE(ABS(SUM(bimporte)),0) as totalNegativos, COALESCE(COUNT(bimporte),0) as totalNegativosUds FROM ges301 v INNER JOIN empleado e ON (v.idempleado = e.id) WHERE bimporte < 0 and ntipo = 1 and cnombre != '' AND DATE(tfechahora) = @fecha GROUP BY empleadoId,NOMBRE";
            MySqlCommand command = new MySqlCommand(Query, cnn);
            // `@fecha` is a yyyy-MM-dd string compared with `DATE(tfechahora)`, so it matches
            // every time on today's calendar day.
            command.Parameters.AddWithValue("@fecha", anyo + "-" + mes + "-" + dia);
            // MySQL Connector/NET allows only one open reader per connection. For this reason
            // every reader below is closed before the next `ExecuteReader` on `cnn`.
            MySqlDataReader Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    // The id goes through `ToString` and back to int. Its column comes from
                    // `idempleado`, which the inner join makes equal to an existing `e.id`.
                    empleadoId = Convert.ToInt32(Reader["empleadoId"].ToString());
                    // This is the find-or-create step that every loop in the method repeats. It
                    // does a linear `Find` on the list, so each row costs a scan of the employees
                    // already loaded.
                    E = empleados.Find(e => e.id == empleadoId);
                    if (E == null)
                    {
                        E = new Empleado(empleadoId);
                        // The name is set only when the entry is created. So the name stored is
                        // the one read by the first query that returned that employee.
                        E.nombre = Reader["NOMBRE"].ToString().Trim();
                        empleados.Add(E);
                    }
                    // `ABS` is applied after summing, so amounts of -3.5 and -1.5 give a sum of -5
                    // and a stored value of 5. `totalNegativosUds` is the number of such receipt
                    // rows, not a quantity of units.
                    E.totalNegativosHoy = Convert.ToSingle(Reader["totalNegativos"].ToString());
                    E.totalNegativosUdsHoy = Convert.ToInt32(Reader["totalNegativosUds"].ToString());
                }
            }
            // Closing here frees the connection for the next command. Skipping it would make the
            // next `ExecuteReader` on `cnn` throw.
            Reader.Close();

            // Stock variations for today from `ges501` rows where `iincidencia` = 1. `ABS` is
            // applied to each row before summing, so changes of +4 and -6 add up to 10, not -2.
            Query = "SELECT idempleado as empleadoId, cempleado as NOMBRE, COALESCE(SUM(ABS(icantidad)),0) as totalVariacion, COALESCE(COUNT(icantidad),0) as numeroVariaciones FROM ges501 h INNER JOIN empleado e ON (h.idempleado = e.id) WHERE iincidencia = 1 AND DATE(tfechahora) = @fecha GROUP BY empleadoId,NOMBRE";
            command = new MySqlCommand(Query, cnn);
            command.Parameters.AddWithValue("@fecha", anyo + "-" + mes + "-" + dia);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    empleadoId = Convert.ToInt32(Reader["empleadoId"].ToString());
                    E = empleados.Find(e => e.id == empleadoId);
                    if (E == null)
                    {
                        E = new Empleado(empleadoId);
                        E.nombre = Reader["NOMBRE"].ToString().Trim();
                        empleados.Add(E);
                    }
                    // Both values are plain assignments. Each period's variation figures come only
                    // from their own query and are never added to.
                    E.totalVariacionHoy = Convert.ToInt32(Reader["totalVariacion"].ToString());
                    E.numeroVariacionesHoy = Convert.ToInt32(Reader["numeroVariaciones"].ToString());
                }
            }
            Reader.Close();

            // Same negative-receipt totals as the first query, but for the whole current month,
            // with no upper limit on the day.
            Query = "SELECT idempleado as empleadoId, cempleado as NOMBRE, COALESCE(ABS(SUM(bimporte)),0) as totalNegativos, COALESCE(COUNT(bimporte),0) as totalNegativosUds FROM ges301 v INNER JOIN empleado e ON (v.idempleado = e.id) WHERE bimporte < 0 and ntipo = 1 and cnombre != '' AND YEAR(tfechahora) = @anyo AND MONTH(tfechahora) = @mes GROUP BY empleadoId,NOMBRE";
            command = new MySqlCommand(Query, cnn);
            command.Parameters.AddWithValue("@anyo", anyo);
            // `@mes` is bound as the padded string "03" while `MONTH()` returns an int. MySQL
            // compares an int with a string as numbers, so "03" matches month 3.
            command.Parameters.AddWithValue("@mes", mes);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    empleadoId = Convert.ToInt32(Reader["empleadoId"].ToString());
                    E = empleados.Find(e => e.id == empleadoId);
                    if (E == null)
                    {
                        E = new Empleado(empleadoId);
                        E.nombre = Reader["NOMBRE"].ToString().Trim();
                        empleados.Add(E);
                    }
                    E.totalNegativosMes = Convert.ToSingle(Reader["totalNegativos"].ToString());
                    E.totalNegativosUdsMes = Convert.ToInt32(Reader["totalNegativosUds"].ToString());
                }
            }
            Reader.Close();

            // Same variation totals as today's query, but over the whole current month.
            Query = "SELECT idempleado as empleadoId, cempleado as NOMBRE, COALESCE(SUM(ABS(icantidad)),0) as totalVariacion, COALESCE(COUNT(icantidad),0) as numeroVariaciones FROM ges501 h INNER JOIN empleado e ON (h.idempleado = e.id) WHERE iincidencia = 1 AND YEAR(tfechahora) = @anyo AND MONTH(tfechahora) = @mes GROUP BY empleadoId,NOMBRE";
            command = new MySqlCommand(Query, cnn);
            command.Parameters.AddWithValue("@anyo", anyo);
            command.Parameters.AddWithValue("@mes", mes);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    empleadoId = Convert.ToInt32(Reader["empleadoId"].ToString());
                    E = empleados.Find(e => e.id == empleadoId);
                    if (E == null)
                    {
                        E = new Empleado(empleadoId);
                        E.nombre = Reader["NOMBRE"].ToString().Trim();
                        empleados.Add(E);
                    }
                    E.totalVariacionMes = Convert.ToInt32(Reader["totalVariacion"].ToString());
                    E.numeroVariacionesMes = Convert.ToInt32(Reader["numeroVariaciones"].ToString());
                }
            }
            Reader.Close();

            // Negatives for the same month one year earlier, limited to days up to today's day
            // number. This makes the comparison cover the same part of the month as the current
            // month has reached.
            Query = "SELECT idempleado as empleadoId, cempleado as NOMBRE, COALESCE(ABS(SUM(bimporte)),0) as totalNegativos, COALESCE(COUNT(bimporte),0) as totalNegativosUds FROM ges301 v INNER JOIN empleado e ON (v.idempleado = e.id) WHERE bimporte < 0 and ntipo = 1 and cnombre != '' AND YEAR(tfechahora) = @anyo AND MONTH(tfechahora) = @mes AND DAY(tfechahora) <= @dia GROUP BY empleadoId,NOMBRE";
            command = new MySqlCommand(Query, cnn);
            // `anyo - 1` is the only change between this period and the current month. Month and
            // day stay those of today.
            command.Parameters.AddWithValue("@anyo", anyo - 1);
            command.Parameters.AddWithValue("@mes", mes);
            // `DAY <= @dia` with a day number larger than the earlier month's length just takes
            // that whole month. For example, day 29 against a 28-day month returns all 28 days.
            command.Parameters.AddWithValue("@dia", dia);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    empleadoId = Convert.ToInt32(Reader["empleadoId"].ToString());
                    E = empleados.Find(e => e.id == empleadoId);
                    if (E == null)
                    {
                        E = new Empleado(empleadoId);
                        E.nombre = Reader["NOMBRE"].ToString().Trim();
                        empleados.Add(E);
                    }
                    E.totalNegativosAnyoAnterior = Convert.ToSingle(Reader["totalNegativos"].ToString());
                    E.totalNegativosUdsAnyoAnterior = Convert.ToInt32(Reader["totalNegativosUds"].ToString());
                }
            }
            Reader.Close();

            // Variations for the same part of the month one year earlier, with the same parameters
            // as the negatives query above.
            Query = "SELECT idempleado as empleadoId, cempleado as NOMBRE, COALESCE(SUM(ABS(icantidad)),0) as totalVariacion, COALESCE(COUNT(icantidad),0) as numeroVariaciones FROM ges501 h INNER JOIN empleado e ON (h.idempleado = e.id) WHERE iincidencia = 1 AND YEAR(tfechahora) = @anyo AND MONTH(tfechahora) = @mes AND DAY(tfechahora) <= @dia GROUP BY empleadoId,NOMBRE";
            command = new MySqlCommand(Query, cnn);
            command.Parameters.AddWithValue("@anyo", anyo - 1);
            command.Parameters.AddWithValue("@mes", mes);
            command.Parameters.AddWithValue("@dia", dia);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    empleadoId = Convert.ToInt32(Reader["empleadoId"].ToString());
                    E = empleados.Find(e => e.id == empleadoId);
                    if (E == null)
                    {
                        E = new Empleado(empleadoId);
                        E.nombre = Reader["NOMBRE"].ToString().Trim();
                        empleados.Add(E);
                    }
                    E.totalVariacionAnyoAnterior = Convert.ToInt32(Reader["totalVariacion"].ToString());
                    E.numeroVariacionesAnyoAnterior = Convert.ToInt32(Reader["numeroVariaciones"].ToString());
                }
            }
            Reader.Close();

            // Every filter on a.bpcm sits in the WHERE clause, so the LEFT JOIN to ges101 acts as
            // an inner join: sale lines whose article has no positive bpcm drop out of every
            // figure in this query, not only the margin. totalEuros here can therefore be lower
            // than the receipt amounts in ges301.
            // Like the negatives above, only tickets whose employee has a row in empleado are
            // grouped.
            Query = "SELECT e.id as empleadoId, e.cempleado as NOMBRE,COALESCE(SUM((lv.bpvp * iunidades) - lv.bdtolinea),0) as totalEuros,COALESCE(SUM(CASE WHEN lfinanciado = 1 THEN ((lv.bpvp * lv.iunidades) - lv.bdtolinea) END),0) as totalEurosReceta,COALESCE(SUM(CASE WHEN lfinanciado = 0 THEN ((lv.bpvp * lv.iunidades) - lv.bdtolinea) END),0) as totalEurosVentaLibre,COALESCE(SUM(lv.bdtolinea),0) as totalDescuentos,COALESCE(COUNT(DISTINCT lv.idoperacion),0) as totalOperaciones,COALESCE(COUNT(lv.idoperacion),0) as totalLineas,COALESCE(SUM(CASE WHEN lfinanciado > 0 THEN iunidades END),0) as unidadesReceta,COALESCE(SUM(CASE WHEN lfinanciado = 0 THEN iunidades END),0) as unidadesVentaLibre,COALESCE(COUNT(DISTINCT CASE WHEN lfinanciado = 0 THEN lv.idoperacion END),0) as totalOperacionesConVentaLibre,COALESCE((SUM(((lv.bpvp * iunidades) - lv.bdtolinea)) - SUM(a.bpcm * iunidades)) / (SUM(((lv.bpvp * iunidades) - lv.bdtolinea)))*100,0) as margenMedio,COALESCE((SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) - SUM(CASE WHEN lfinanciado = 0 THEN(a.bpcm * iunidades) END)) / SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) * 100, 0) as margenMedioVentaLibre FROM ges302 lv LEFT JOIN ges301 v ON (lv.idoperacion = v.idoperacion) INNER JOIN empleado e ON (v.idempleado = e.id) LEFT JOIN ges101 a ON (a.idarticulo = lv.idarticulo) WHERE a.bpcm > 0 AND DATE(tfechahora) = @fecha GROUP BY empleadoId,NOMBRE";
            // Each sale line's net value is `bpvp * iunidades - bdtolinea`: a price of 10 for 3
            // units with 2 off gives 28. Lines with `lfinanciado` = 1 go to `totalEurosReceta` and
            // lines with 0 go to `totalEurosVentaLibre`. The units columns split on `lfinanciado`
            // > 0 and = 0.
            command = new MySqlCommand(Query, cnn);
            command.Parameters.AddWithValue("@fecha", anyo + "-" + mes + "-" + dia);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    // A row only exists if its line matched a `ges301` receipt through
                    // `idoperacion`, since the inner join needs `v.idempleado`. So every returned
                    // row has at least one operation.
                    empleadoId = Convert.ToInt32(Reader["empleadoId"].ToString());
                    E = empleados.Find(e => e.id == empleadoId);
                    if (E == null)
                    {
                        E = new Empleado(empleadoId);
                        E.nombre = Reader["NOMBRE"].ToString().Trim();
                        empleados.Add(E);
                    }
                    // Assigned, not added. Running today's sales query again would replace these
                    // values rather than double them.
                    E.totalEuros = Convert.ToSingle(Reader["totalEuros"].ToString());
                    // This holds only the line-level discounts (`SUM(lv.bdtolinea)`). The
                    // receipt-level discounts are added to it by a later query, so this assignment
                    // must come first.
                    E.totalDescuentos = Convert.ToSingle(Reader["totalDescuentos"].ToString());
                    // `COUNT(DISTINCT idoperacion)` counts receipts, while `totalLineas` counts
                    // lines. A receipt with three lines adds 1 here and 3 to `totalLineas`.
                    E.totalOperaciones = Convert.ToInt32(Reader["totalOperaciones"].ToString());
                    E.unidadesReceta = Convert.ToInt32(Reader["unidadesReceta"].ToString());
                    E.unidadesVentaLibre = Convert.ToInt32(Reader["unidadesVentaLibre"].ToString());
                    E.totalEurosReceta = Convert.ToSingle(Reader["totalEurosReceta"].ToString());
                    E.totalEurosVentaLibre = Convert.ToSingle(Reader["totalEurosVentaLibre"].ToString());
                    // The `CASE` yields NULL for lines with `lfinanciado` other than 0, so a
                    // receipt is counted only if it has at least one line with `lfinanciado` = 0.
                    E.totalOperacionesConVentaLibre = Convert.ToInt32(Reader["totalOperacionesConVentaLibre"].ToString());
                    // The margin percentage is net minus cost, over net: a net of 200 against a
                    // cost of 150 gives (200 - 150) / 200 * 100 = 25. A zero net makes the
                    // division NULL in MySQL, and `COALESCE` turns that into 0.
                    E.margenMedio = Convert.ToSingle(Reader["margenMedio"].ToString());
                    // With no lines where `lfinanciado` = 0, the `CASE` sums are NULL, so the
                    // whole expression is NULL and `COALESCE` stores 0.
                    E.margenMedioVentaLibre = Convert.ToSingle(Reader["margenMedioVentaLibre"].ToString());
                    E.totalLineas = Convert.ToInt32(Reader["totalLineas"].ToString());
                    // The share of receipts that have lines with `lfinanciado` = 0, as a
                    // percentage. For example, 3 of 4 receipts gives 0.75 and then 75.
                    // `totalOperaciones` is at least 1 here, so the division has a non-zero
                    // divisor.
                    E.ventaLibrePorTicket = Convert.ToSingle(E.totalOperacionesConVentaLibre / (double)E.totalOperaciones) * 100;
                    // `float` divided by `int` gives a float result: 150 euros over 4 receipts is
                    // 37.5.
                    E.ticketMedio = E.totalEuros / E.totalOperaciones;
                    // The divisor is all receipts, not only those with lines where `lfinanciado` =
                    // 0. With 60 euros of such sales over 4 receipts, the result is 15.
                    E.ticketMedioVentaLibre = Convert.ToSingle(E.totalEurosVentaLibre / (double)E.totalOperaciones);
                }
            }
            Reader.Close();

            // These are shop-wide margins for today. The left join to `empleado` and the absence
            // of `GROUP BY` mean receipts without a matching employee are included. An aggregate
            // without `GROUP BY` always returns exactly one row, even when no line matches.
            Query = "SELECT COALESCE((SUM(((lv.bpvp * iunidades) - lv.bdtolinea)) - SUM(a.bpcm * iunidades)) / (SUM(((lv.bpvp * iunidades) - lv.bdtolinea)))*100,0) as margenMedio,COALESCE((SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) - SUM(CASE WHEN lfinanciado = 0 THEN(a.bpcm * iunidades) END)) / SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) * 100, 0) as margenMedioVentaLibre FROM ges302 lv LEFT JOIN ges301 v ON (lv.idoperacion = v.idoperacion) LEFT JOIN empleado e ON (v.idempleado = e.id) LEFT JOIN ges101 a ON (a.idarticulo = lv.idarticulo) WHERE a.bpcm > 0 AND DATE(tfechahora) = @fecha";
            command = new MySqlCommand(Query, cnn);
            command.Parameters.AddWithValue("@fecha", anyo + "-" + mes + "-" + dia);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    // Because the query returns a single row, this loop body runs once per call
                    // and always overwrites both `infoFacturacion` fields, with 0 when nothing was
                    // sold.
                    infoFacturacion.margenMedio = Convert.ToSingle(Reader["margenMedio"].ToString());
                    infoFacturacion.margenMedioVentaLibre = Convert.ToSingle(Reader["margenMedioVentaLibre"].ToString());
                }
            }
            Reader.Close();


            // Receipt-level discounts from `ges301.bdescuento` for today, per employee. This query
            // has no `COALESCE`, unlike the others.
            Query = "SELECT e.id as empleadoId,e.cempleado as NOMBRE,SUM(v.bdescuento) as totalDescuentos FROM ges301 v INNER JOIN empleado e ON (v.idempleado = e.id) WHERE DATE(tfechahora) = @fecha GROUP BY empleadoId,NOMBRE";
            command = new MySqlCommand(Query, cnn);
            command.Parameters.AddWithValue("@fecha", anyo + "-" + mes + "-" + dia);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    empleadoId = Convert.ToInt32(Reader["empleadoId"].ToString());
                    E = empleados.Find(e => e.id == empleadoId);
                    if (E == null)
                    {
                        E = new Empleado(empleadoId);
                        E.nombre = Reader["NOMBRE"].ToString().Trim();
                        empleados.Add(E);
                    }
                    // `+=` builds on the line-level total set by today's sales query above. An
                    // employee seen first here starts from the value the constructor gave.
                    E.totalDescuentos += Convert.ToSingle(Reader["totalDescuentos"].ToString());
                }
            }
            Reader.Close();

            /*******************************MES ACTUAL***********************************/
            Query = "SELECT e.id as empleadoId, e.cempleado as NOMBRE,COALESCE(SUM((lv.bpvp * iunidades) - lv.bdtolinea),0) as totalEuros,COALESCE(SUM(CASE WHEN lfinanciado = 1 THEN ((lv.bpvp * lv.iunidades) - lv.bdtolinea) END),0) as totalEurosReceta,COALESCE(SUM(CASE WHEN lfinanciado = 0 THEN ((lv.bpvp * lv.iunidades) - lv.bdtolinea) END),0) as totalEurosVentaLibre,COALESCE(SUM(lv.bdtolinea),0) as totalDescuentos,COALESCE(COUNT(DISTINCT lv.idoperacion),0) as totalOperaciones,COALESCE(COUNT(lv.idoperacion),0) as totalLineas,COALESCE(SUM(CASE WHEN lfinanciado > 0 THEN iunidades END),0) as unidadesReceta,COALESCE(SUM(CASE WHEN lfinanciado = 0 THEN iunidades END),0) as unidadesVentaLibre,COALESCE(COUNT(DISTINCT CASE WHEN lfinanciado = 0 THEN lv.idoperacion END),0) as totalOperacionesConVentaLibre,COALESCE((SUM(((lv.bpvp * iunidades) - lv.bdtolinea)) - SUM(a.bpcm * iunidades)) / (SUM(((lv.bpvp * iunidades) - lv.bdtolinea)))*100,0) as margenMedio,COALESCE((SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) - SUM(CASE WHEN lfinanciado = 0 THEN(a.bpcm * iunidades) END)) / SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) * 100, 0) as margenMedioVentaLibre FROM ges302 lv LEFT JOIN ges301 v ON (lv.idoperacion = v.idoperacion) INNER JOIN empleado e ON (v.idempleado = e.id) LEFT JOIN ges101 a ON (a.idarticulo = lv.idarticulo) WHERE a.bpcm > 0 AND YEAR(tfechahora) = @anyo AND MONTH(tfechahora) = @mes GROUP BY empleadoId,NOMBRE";
            // The same per-employee sales figures as today's query, computed over the whole
            // current month.
            command = new MySqlCommand(Query, cnn);
            command.Parameters.AddWithValue("@anyo", anyo);
            command.Parameters.AddWithValue("@mes", mes);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    // The id is converted straight from the reader value here, instead of going
                    // through `ToString` as in the queries above. Both forms give the same int for
                    // an integer column.
                    empleadoId = Convert.ToInt32(Reader["empleadoId"]);
                    E = empleados.Find(e => e.id == empleadoId);
                    if (E == null)
                    {
                        E = new Empleado(empleadoId);
                        E.nombre = Reader["NOMBRE"].ToString().Trim();
                        empleados.Add(E);
                    }
                    // The monthly fields are filled from the same aliases as today's, with `Mes`
                    // appended to each name.
                    E.totalEurosMes = Convert.ToSingle(Reader["totalEuros"].ToString());
                    // Line-level discounts only. The month's receipt-level discounts are added
                    // further down.
                    E.totalDescuentosMes = Convert.ToSingle(Reader["totalDescuentos"].ToString());
                    E.totalOperacionesMes = Convert.ToInt32(Reader["totalOperaciones"].ToString());
                    E.unidadesRecetaMes = Convert.ToInt32(Reader["unidadesReceta"].ToString());
                    E.unidadesVentaLibreMes = Convert.ToInt32(Reader["unidadesVentaLibre"].ToString());
                    E.margenMedioMes = Convert.ToSingle(Reader["margenMedio"].ToString());
                    E.margenMedioVentaLibreMes = Convert.ToSingle(Reader["margenMedioVentaLibre"].ToString());
                    E.totalEurosVentaLibreMes = Convert.ToSingle(Reader["totalEurosVentaLibre"].ToString());
                    E.totalOperacionesConVentaLibreMes = Convert.ToInt32(Reader["totalOperacionesConVentaLibre"].ToString());
                    E.totalLineasMes = Convert.ToInt32(Reader["totalLineas"].ToString());
                    // Same derivation as today's, over monthly receipts. `totalOperacionesMes` is
                    // at least 1 for the reason given for today's query.
                    E.ventaLibrePorTicketMes = Convert.ToSingle(E.totalOperacionesConVentaLibreMes / (double)E.totalOperacionesMes) * 100;
                    // As with today's figures, the average for receipts where `lfinanciado` = 0
                    // also uses all of the month's receipts as the divisor.
                    E.ticketMedioMes = E.totalEurosMes / E.totalOperacionesMes;
                    E.ticketMedioVentaLibreMes = Convert.ToSingle(E.totalEurosVentaLibreMes / (double)E.totalOperacionesMes);
                }
            }
            Reader.Close();

            // Shop-wide margins for the current month. The single-row aggregate always resets both
            // monthly fields of `infoFacturacion`.
            Query = "SELECT COALESCE((SUM(((lv.bpvp * iunidades) - lv.bdtolinea)) - SUM(a.bpcm * iunidades)) / (SUM(((lv.bpvp * iunidades) - lv.bdtolinea)))*100,0) as margenMedio,COALESCE((SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) - SUM(CASE WHEN lfinanciado = 0 THEN(a.bpcm * iunidades) END)) / SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) * 100, 0) as margenMedioVentaLibre FROM ges302 lv LEFT JOIN ges301 v ON (lv.idoperacion = v.idoperacion) LEFT JOIN empleado e ON (v.idempleado = e.id) LEFT JOIN ges101 a ON (a.idarticulo = lv.idarticulo) WHERE a.bpcm > 0 AND YEAR(tfechahora) = @anyo AND MONTH(tfechahora) = @mes";
            command = new MySqlCommand(Query, cnn);
            command.Parameters.AddWithValue("@anyo", anyo);
            command.Parameters.AddWithValue("@mes", mes);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    infoFacturacion.margenMedioMes = Convert.ToSingle(Reader["margenMedio"].ToString());
                    infoFacturacion.margenMedioVentaLibreMes = Convert.ToSingle(Reader["margenMedioVentaLibre"].ToString());
                }
            }
            Reader.Close();


            // Receipt-level discounts for the current month, added to `totalDescuentosMes` below.
            Query = "SELECT e.id as empleadoId,e.cempleado as NOMBRE,SUM(v.bdescuento) as totalDescuentos FROM ges301 v INNER JOIN empleado e ON (v.idempleado = e.id) WHERE YEAR(tfechahora) = @anyo AND MONTH(tfechahora) = @mes GROUP BY empleadoId,NOMBRE";
            command = new MySqlCommand(Query, cnn);
            command.Parameters.AddWithValue("@anyo", anyo);
            command.Parameters.AddWithValue("@mes", mes);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    empleadoId = Convert.ToInt32(Reader["empleadoId"].ToString());
                    E = empleados.Find(e => e.id == empleadoId);
                    if (E == null)
                    {
                        E = new Empleado(empleadoId);
                        E.nombre = Reader["NOMBRE"].ToString().Trim();
                        empleados.Add(E);
                    }
                    // This only combines correctly because the monthly sales query above has
                    // already assigned `totalDescuentosMes`.
                    E.totalDescuentosMes += Convert.ToSingle(Reader["totalDescuentos"].ToString());
                }
            }
            Reader.Close();

            // Per-employee sales for the same month one year earlier, up to today's day number.
            // This lines up with the negatives and variations fetched for that period.
            Query = "SELECT e.id as empleadoId, e.cempleado as NOMBRE,COALESCE(SUM((lv.bpvp * iunidades) - lv.bdtolinea),0) as totalEuros,COALESCE(SUM(CASE WHEN lfinanciado = 1 THEN ((lv.bpvp * lv.iunidades) - lv.bdtolinea) END),0) as totalEurosReceta,COALESCE(SUM(CASE WHEN lfinanciado = 0 THEN ((lv.bpvp * lv.iunidades) - lv.bdtolinea) END),0) as totalEurosVentaLibre,COALESCE(SUM(lv.bdtolinea),0) as totalDescuentos,COALESCE(COUNT(DISTINCT lv.idoperacion),0) as totalOperaciones,COALESCE(COUNT(lv.idoperacion),0) as totalLineas,COALESCE(SUM(CASE WHEN lfinanciado > 0 THEN iunidades END),0) as unidadesReceta,COALESCE(SUM(CASE WHEN lfinanciado = 0 THEN iunidades END),0) as unidadesVentaLibre,COALESCE(COUNT(DISTINCT CASE WHEN lfinanciado = 0 THEN lv.idoperacion END),0) as totalOperacionesConVentaLibre,COALESCE((SUM(((lv.bpvp * iunidades) - lv.bdtolinea)) - SUM(a.bpcm * iunidades)) / (SUM(((lv.bpvp * iunidades) - lv.bdtolinea)))*100,0) as margenMedio,COALESCE((SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) - SUM(CASE WHEN lfinanciado = 0 THEN(a.bpcm * iunidades) END)) / SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) * 100, 0) as margenMedioVentaLibre FROM ges302 lv LEFT JOIN ges301 v ON (lv.idoperacion = v.idoperacion) INNER JOIN empleado e ON (v.idempleado = e.id) LEFT JOIN ges101 a ON (a.idarticulo = lv.idarticulo) WHERE a.bpcm > 0 AND YEAR(tfechahora) = @anyo AND MONTH(tfechahora) = @mes AND DAY(tfechahora) <= @dia  GROUP BY empleadoId,NOMBRE";
            command = new MySqlCommand(Query, cnn);
            // One year back, with month and day unchanged, like the earlier previous-year queries.
            command.Parameters.AddWithValue("@anyo", anyo - 1);
            command.Parameters.AddWithValue("@mes", mes);
            command.Parameters.AddWithValue("@dia", dia);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    empleadoId = Convert.ToInt32(Reader["empleadoId"]);
                    E = empleados.Find(e => e.id == empleadoId);
                    if (E == null)
                    {
                        E = new Empleado(empleadoId);
                        E.nombre = Reader["NOMBRE"].ToString().Trim();
                        empleados.Add(E);
                    }
                    // This period gets the same fields, with `AnyoAnterior` appended to each name.
                    E.totalEurosAnyoAnterior = Convert.ToSingle(Reader["totalEuros"].ToString());
                    // Line-level discounts only. The receipt discounts for the same span are added
                    // by the query after next.
                    E.totalDescuentosAnyoAnterior = Convert.ToSingle(Reader["totalDescuentos"].ToString());
                    E.totalOperacionesAnyoAnterior = Convert.ToInt32(Reader["totalOperaciones"].ToString());
                    E.unidadesRecetaAnyoAnterior = Convert.ToInt32(Reader["unidadesReceta"].ToString());
                    E.unidadesVentaLibreAnyoAnterior = Convert.ToInt32(Reader["unidadesVentaLibre"].ToString());
                    E.margenMedioAnyoAnterior = Convert.ToSingle(Reader["margenMedio"].ToString());
                    E.margenMedioVentaLibreAnyoAnterior = Convert.ToSingle(Reader["margenMedioVentaLibre"].ToString());
                    E.totalEurosVentaLibreAnyoAnterior = Convert.ToSingle(Reader["totalEurosVentaLibre"].ToString());
                    E.totalOperacionesConVentaLibreAnyoAnterior = Convert.ToInt32(Reader["totalOperacionesConVentaLibre"].ToString());
                    E.totalLineasAnyoAnterior = Convert.ToInt32(Reader["totalLineas"].ToString());
                    // Same percentage as today's, over the previous year's receipts for the
                    // period. The divisor is at least 1 because of the receipt join.
                    E.ventaLibrePorTicketAnyoAnterior = Convert.ToSingle(E.totalOperacionesConVentaLibreAnyoAnterior / (double)E.totalOperacionesAnyoAnterior) * 100;
                    E.ticketMedioAnyoAnterior = E.totalEurosAnyoAnterior / E.totalOperacionesAnyoAnterior;
                    E.ticketMedioVentaLibreAnyoAnterior = Convert.ToSingle(E.totalEurosVentaLibreAnyoAnterior / (double)E.totalOperacionesAnyoAnterior);
                }
            }
            Reader.Close();

            // Shop-wide margins for that previous-year period. It uses the same filters as the
            // per-employee query, but keeps receipts without an employee.
            Query = "SELECT COALESCE((SUM(((lv.bpvp * iunidades) - lv.bdtolinea)) - SUM(a.bpcm * iunidades)) / (SUM(((lv.bpvp * iunidades) - lv.bdtolinea)))*100,0) as margenMedio,COALESCE((SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) - SUM(CASE WHEN lfinanciado = 0 THEN(a.bpcm * iunidades) END)) / SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) * 100, 0) as margenMedioVentaLibre FROM ges302 lv LEFT JOIN ges301 v ON (lv.idoperacion = v.idoperacion) LEFT JOIN empleado e ON (v.idempleado = e.id) LEFT JOIN ges101 a ON (a.idarticulo = lv.idarticulo) WHERE a.bpcm > 0 AND YEAR(tfechahora) = @anyo AND MONTH(tfechahora) = @mes AND DAY(tfechahora) <= @dia";
            command = new MySqlCommand(Query, cnn);
            command.Parameters.AddWithValue("@anyo", anyo - 1);
            command.Parameters.AddWithValue("@mes", mes);
            command.Parameters.AddWithValue("@dia", dia);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    infoFacturacion.margenMedioAnyoAnterior = Convert.ToSingle(Reader["margenMedio"].ToString());
                    infoFacturacion.margenMedioVentaLibreAnyoAnterior = Convert.ToSingle(Reader["margenMedioVentaLibre"].ToString());
                }
            }
            Reader.Close();


            // Receipt-level discounts for the same month one year earlier, up to today's day
            // number.
            Query = "SELECT e.id as empleadoId,e.cempleado as NOMBRE,SUM(v.bdescuento) as totalDescuentos FROM ges301 v INNER JOIN empleado e ON (v.idempleado = e.id) WHERE YEAR(tfechahora) = @anyo AND MONTH(tfechahora) = @mes AND DAY(tfechahora) <= @dia  GROUP BY empleadoId,NOMBRE";
            command = new MySqlCommand(Query, cnn);
            command.Parameters.AddWithValue("@anyo", anyo - 1);
            command.Parameters.AddWithValue("@mes", mes);
            command.Parameters.AddWithValue("@dia", dia);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    empleadoId = Convert.ToInt32(Reader["empleadoId"].ToString());
                    E = empleados.Find(e => e.id == empleadoId);
                    if (E == null)
                    {
                        E = new Empleado(empleadoId);
                        E.nombre = Reader["NOMBRE"].ToString().Trim();
                        empleados.Add(E);
                    }
                    // Adds to the value the previous-year sales query assigned above, so those two
                    // queries must stay in this order.
                    E.totalDescuentosAnyoAnterior += Convert.ToSingle(Reader["totalDescuentos"].ToString());
                }
            }
            Reader.Close();

            // Year to date, per employee. With today at month 3, day 5, the filter takes all of
            // months 1 and 2 plus days 1 to 5 of month 3 of the current year.
            Query = "SELECT e.id as empleadoId, e.cempleado as NOMBRE,COALESCE(SUM((lv.bpvp * iunidades) - lv.bdtolinea),0) as totalEuros,COALESCE(SUM(CASE WHEN lfinanciado = 1 THEN ((lv.bpvp * lv.iunidades) - lv.bdtolinea) END),0) as totalEurosReceta,COALESCE(SUM(CASE WHEN lfinanciado = 0 THEN ((lv.bpvp * lv.iunidades) - lv.bdtolinea) END),0) as totalEurosVentaLibre,COALESCE(SUM(lv.bdtolinea),0) as totalDescuentos,COALESCE(COUNT(DISTINCT lv.idoperacion),0) as totalOperaciones,COALESCE(COUNT(lv.idoperacion),0) as totalLineas,COALESCE(SUM(CASE WHEN lfinanciado > 0 THEN iunidades END),0) as unidadesReceta,COALESCE(SUM(CASE WHEN lfinanciado = 0 THEN iunidades END),0) as unidadesVentaLibre,COALESCE(COUNT(DISTINCT CASE WHEN lfinanciado = 0 THEN lv.idoperacion END),0) as totalOperacionesConVentaLibre,COALESCE((SUM(((lv.bpvp * iunidades) - lv.bdtolinea)) - SUM(a.bpcm * iunidades)) / (SUM(((lv.bpvp * iunidades) - lv.bdtolinea)))*100,0) as margenMedio,COALESCE((SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) - SUM(CASE WHEN lfinanciado = 0 THEN(a.bpcm * iunidades) END)) / SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) * 100, 0) as margenMedioVentaLibre FROM ges302 lv LEFT JOIN ges301 v ON (lv.idoperacion = v.idoperacion) INNER JOIN empleado e ON (v.idempleado = e.id) LEFT JOIN ges101 a ON (a.idarticulo = lv.idarticulo) WHERE a.bpcm > 0 AND YEAR(tfechahora) = @anyo AND (MONTH(tfechahora) < @mes OR (MONTH(tfechahora) = @mes AND DAY(tfechahora) <= @dia)) GROUP BY empleadoId,NOMBRE";
            command = new MySqlCommand(Query, cnn);
            // `anyo` here is the current year. The comparison `MONTH(tfechahora) < @mes` is
            // numeric even though `@mes` is the padded string.
            command.Parameters.AddWithValue("@anyo", anyo);
            command.Parameters.AddWithValue("@mes", mes);
            command.Parameters.AddWithValue("@dia", dia);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    empleadoId = Convert.ToInt32(Reader["empleadoId"]);
                    E = empleados.Find(e => e.id == empleadoId);
                    if (E == null)
                    {
                        E = new Empleado(empleadoId);
                        E.nombre = Reader["NOMBRE"].ToString().Trim();
                        empleados.Add(E);
                    }
                    // The values are converted without `ToString`. Every column read here is
                    // wrapped in `COALESCE`, so none can be `DBNull`.
                    E.totalEurosAnual = Convert.ToSingle(Reader["totalEuros"]);
                    E.totalDescuentosAnual = Convert.ToSingle(Reader["totalDescuentos"]);
                    E.totalOperacionesAnual = Convert.ToInt32(Reader["totalOperaciones"]);
                    E.unidadesRecetaAnual = Convert.ToInt32(Reader["unidadesReceta"]);
                    E.unidadesVentaLibreAnual = Convert.ToInt32(Reader["unidadesVentaLibre"]);
                    E.margenMedioAnual = Convert.ToSingle(Reader["margenMedio"]);
                    E.margenMedioVentaLibreAnual = Convert.ToSingle(Reader["margenMedioVentaLibre"]);
                    E.totalEurosVentaLibreAnual = Convert.ToSingle(Reader["totalEurosVentaLibre"]);
                    E.totalOperacionesConVentaLibreAnual = Convert.ToInt32(Reader["totalOperacionesConVentaLibre"]);
                    // `totalLineas` still goes through `ToString`, unlike the other yearly
                    // columns. It gives the same count either way.
                    E.totalLineasAnual = Convert.ToInt32(Reader["totalLineas"].ToString());
                    // Same share-of-receipts percentage as the other periods, over the year to
                    // date.
                    E.ventaLibrePorTicketAnual = Convert.ToSingle(E.totalOperacionesConVentaLibreAnual / (double)E.totalOperacionesAnual) * 100;
                    E.ticketMedioAnual = E.totalEurosAnual / E.totalOperacionesAnual;
                    E.ticketMedioVentaLibreAnual = Convert.ToSingle(E.totalEurosVentaLibreAnual / (double)E.totalOperacionesAnual);
                }
            }
            Reader.Close();

            // Shop-wide margins for the year to date. The single returned row always overwrites
            // both yearly fields of `infoFacturacion`.
            Query = "SELECT COALESCE((SUM(((lv.bpvp * iunidades) - lv.bdtolinea)) - SUM(a.bpcm * iunidades)) / (SUM(((lv.bpvp * iunidades) - lv.bdtolinea)))*100,0) as margenMedio,COALESCE((SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) - SUM(CASE WHEN lfinanciado = 0 THEN(a.bpcm * iunidades) END)) / SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) * 100, 0) as margenMedioVentaLibre FROM ges302 lv LEFT JOIN ges301 v ON (lv.idoperacion = v.idoperacion) LEFT JOIN empleado e ON (v.idempleado = e.id) LEFT JOIN ges101 a ON (a.idarticulo = lv.idarticulo) WHERE a.bpcm > 0 AND YEAR(tfechahora) = @anyo AND (MONTH(tfechahora) < @mes OR (MONTH(tfechahora) = @mes AND DAY(tfechahora) <= @dia))";
            command = new MySqlCommand(Query, cnn);
            command.Parameters.AddWithValue("@anyo", anyo);
            command.Parameters.AddWithValue("@mes", mes);
            command.Parameters.AddWithValue("@dia", dia);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    infoFacturacion.margenMedioAnual = Convert.ToSingle(Reader["margenMedio"]);
                    infoFacturacion.margenMedioVentaLibreAnual = Convert.ToSingle(Reader["margenMedioVentaLibre"]);
                }
            }
            Reader.Close();


            // Receipt-level discounts for the year to date, per employee.
            Query = "SELECT e.id as empleadoId,e.cempleado as NOMBRE,SUM(v.bdescuento) as totalDescuentos FROM ges301 v INNER JOIN empleado e ON (v.idempleado = e.id) WHERE YEAR(tfechahora) = @anyo AND (MONTH(tfechahora) < @mes OR (MONTH(tfechahora) = @mes AND DAY(tfechahora) <= @dia)) GROUP BY empleadoId,NOMBRE";
            command = new MySqlCommand(Query, cnn);
            command.Parameters.AddWithValue("@anyo", anyo);
            command.Parameters.AddWithValue("@mes", mes);
            command.Parameters.AddWithValue("@dia", dia);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    empleadoId = Convert.ToInt32(Reader["empleadoId"].ToString());
                    E = empleados.Find(e => e.id == empleadoId);
                    if (E == null)
                    {
                        E = new Empleado(empleadoId);
                        E.nombre = Reader["NOMBRE"].ToString().Trim();
                        empleados.Add(E);
                    }
                    // Combines with the year-to-date line discounts assigned above, which must
                    // already be in place.
                    E.totalDescuentosAnual += Convert.ToSingle(Reader["totalDescuentos"].ToString());
                }
            }
            Reader.Close();

            /*************************ANYO ANTERIOR SIN DIAS DE MES ACTUAL (POR SI ESTAMOS EN EL DIA 30 Y HAY MESES DE 30 O 31 Y OTROS DE 28)********************************/

            Query = "SELECT e.id as empleadoId, e.cempleado as NOMBRE,COALESCE(SUM((lv.bpvp * iunidades) - lv.bdtolinea),0) as totalEuros,COALESCE(SUM(CASE WHEN lfinanciado = 1 THEN ((lv.bpvp * lv.iunidades) - lv.bdtolinea) END),0) as totalEurosReceta,COALESCE(SUM(CASE WHEN lfinanciado = 0 THEN ((lv.bpvp * lv.iunidades) - lv.bdtolinea) END),0) as totalEurosVentaLibre,COALESCE(SUM(lv.bdtolinea),0) as totalDescuentos,COALESCE(COUNT(DISTINCT lv.idoperacion),0) as totalOperaciones,COALESCE(COUNT(lv.idoperacion),0) as totalLineas,COALESCE(SUM(CASE WHEN lfinanciado > 0 THEN iunidades END),0) as unidadesReceta,COALESCE(SUM(CASE WHEN lfinanciado = 0 THEN iunidades END),0) as unidadesVentaLibre,COALESCE(COUNT(DISTINCT CASE WHEN lfinanciado = 0 THEN lv.idoperacion END),0) as totalOperacionesConVentaLibre,COALESCE((SUM(((lv.bpvp * iunidades) - lv.bdtolinea)) - SUM(a.bpcm * iunidades)) / (SUM(((lv.bpvp * iunidades) - lv.bdtolinea)))*100,0) as margenMedio,COALESCE((SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) - SUM(CASE WHEN lfinanciado = 0 THEN(a.bpcm * iunidades) END)) / SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) * 100, 0) as margenMedioVentaLibre FROM ges302 lv LEFT JOIN ges301 v ON (lv.idoperacion = v.idoperacion) INNER JOIN empleado e ON (v.idempleado = e.id) LEFT JOIN ges101 a ON (a.idarticulo = lv.idarticulo) WHERE a.bpcm > 0 AND YEAR(tfechahora) = @anyo AND (MONTH(tfechahora) < @mes OR (MONTH(tfechahora) = @mes AND DAY(tfechahora) <= @dia)) GROUP BY empleadoId,NOMBRE";
            // Per-employee sales from the start of the previous year up to the same month and day.
            // The filter matches the year-to-date query, with the year moved back one.
            command = new MySqlCommand(Query, cnn);
            // Only the year changes. For month 3, day 5, this takes months 1 and 2 and days 1 to 5
            // of month 3 of the previous year.
            command.Parameters.AddWithValue("@anyo", anyo - 1);
            command.Parameters.AddWithValue("@mes", mes);
            command.Parameters.AddWithValue("@dia", dia);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    empleadoId = Convert.ToInt32(Reader["empleadoId"]);
                    E = empleados.Find(e => e.id == empleadoId);
                    if (E == null)
                    {
                        E = new Empleado(empleadoId);
                        E.nombre = Reader["NOMBRE"].ToString().Trim();
                        empleados.Add(E);
                    }
                    // Fills the fields ending in `AnualAnyoAnterior`, using the same `COALESCE`d
                    // columns as the year-to-date query.
                    E.totalEurosAnualAnyoAnterior = Convert.ToSingle(Reader["totalEuros"]);
                    // Line-level discounts for the period. The receipt-level part is added by the
                    // last query of the method.
                    E.totalDescuentosAnualAnyoAnterior = Convert.ToSingle(Reader["totalDescuentos"]);
                    E.totalOperacionesAnualAnyoAnterior = Convert.ToInt32(Reader["totalOperaciones"]);
                    E.unidadesRecetaAnualAnyoAnterior = Convert.ToInt32(Reader["unidadesReceta"]);
                    E.unidadesVentaLibreAnualAnyoAnterior = Convert.ToInt32(Reader["unidadesVentaLibre"]);
                    E.margenMedioAnualAnyoAnterior = Convert.ToSingle(Reader["margenMedio"]);
                    E.margenMedioVentaLibreAnualAnyoAnterior = Convert.ToSingle(Reader["margenMedioVentaLibre"]);
                    E.totalEurosVentaLibreAnualAnyoAnterior = Convert.ToSingle(Reader["totalEurosVentaLibre"]);
                    E.totalOperacionesConVentaLibreAnualAnyoAnterior = Convert.ToInt32(Reader["totalOperacionesConVentaLibre"]);
                    E.totalLineasAnualAnyoAnterior = Convert.ToInt32(Reader["totalLineas"].ToString());
                    // The same share-of-receipts percentage, over that span of the previous year.
                    E.ventaLibrePorTicketAnualAnyoAnterior = Convert.ToSingle(E.totalOperacionesConVentaLibreAnualAnyoAnterior / (double)E.totalOperacionesAnualAnyoAnterior) * 100;
                    E.ticketMedioAnualAnyoAnterior = E.totalEurosAnualAnyoAnterior / E.totalOperacionesAnualAnyoAnterior;
                    E.ticketMedioVentaLibreAnualAnyoAnterior = Convert.ToSingle(E.totalEurosVentaLibreAnualAnyoAnterior / (double)E.totalOperacionesAnualAnyoAnterior);
                }
            }
            Reader.Close();

            // Shop-wide margins for the previous year up to today's month and day. Like the other
            // unfiltered margin queries, it always returns one row.
            Query = "SELECT COALESCE((SUM(((lv.bpvp * iunidades) - lv.bdtolinea)) - SUM(a.bpcm * iunidades)) / (SUM(((lv.bpvp * iunidades) - lv.bdtolinea)))*100,0) as margenMedio,COALESCE((SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) - SUM(CASE WHEN lfinanciado = 0 THEN(a.bpcm * iunidades) END)) / SUM(CASE WHEN lfinanciado = 0 THEN((lv.bpvp * iunidades) - lv.bdtolinea) END) * 100, 0) as margenMedioVentaLibre FROM ges302 lv LEFT JOIN ges301 v ON (lv.idoperacion = v.idoperacion) LEFT JOIN empleado e ON (v.idempleado = e.id) LEFT JOIN ges101 a ON (a.idarticulo = lv.idarticulo) WHERE a.bpcm > 0 AND YEAR(tfechahora) = @anyo AND (MONTH(tfechahora) < @mes OR (MONTH(tfechahora) = @mes AND DAY(tfechahora) <= @dia))";
            command = new MySqlCommand(Query, cnn);
            command.Parameters.AddWithValue("@anyo", anyo - 1);
            command.Parameters.AddWithValue("@mes", mes);
            command.Parameters.AddWithValue("@dia", dia);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    infoFacturacion.margenMedioAnualAnyoAnterior = Convert.ToSingle(Reader["margenMedio"]);
                    infoFacturacion.margenMedioVentaLibreAnualAnyoAnterior = Convert.ToSingle(Reader["margenMedioVentaLibre"]);
                }
            }
            Reader.Close();


            // Receipt-level discounts for the previous year up to today's month and day. This is
            // the last query of the method.
            Query = "SELECT e.id as empleadoId,e.cempleado as NOMBRE,SUM(v.bdescuento) as totalDescuentos FROM ges301 v INNER JOIN empleado e ON (v.idempleado = e.id) WHERE YEAR(tfechahora) = @anyo AND (MONTH(tfechahora) < @mes OR (MONTH(tfechahora) = @mes AND DAY(tfechahora) <= @dia)) GROUP BY empleadoId,NOMBRE";
            command = new MySqlCommand(Query, cnn);
            command.Parameters.AddWithValue("@anyo", anyo - 1);
            command.Parameters.AddWithValue("@mes", mes);
            command.Parameters.AddWithValue("@dia", dia);
            Reader = command.ExecuteReader();
            if (Reader.HasRows)
            {
                while (Reader.Read())
                {
                    empleadoId = Convert.ToInt32(Reader["empleadoId"].ToString());
                    E = empleados.Find(e => e.id == empleadoId);
                    if (E == null)
                    {
                        E = new Empleado(empleadoId);
                        E.nombre = Reader["NOMBRE"].ToString().Trim();
                        empleados.Add(E);
                    }
                    // Completes `totalDescuentosAnualAnyoAnterior` by adding receipt-level
                    // discounts to the line-level value assigned above.
                    E.totalDescuentosAnualAnyoAnterior += Convert.ToSingle(Reader["totalDescuentos"].ToString());
                }
            }
            // The last reader is closed here, so the connection is left with no open reader when
            // the method returns.
            Reader.Close();
        }
    }
}
