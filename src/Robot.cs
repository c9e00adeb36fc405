/*
 * Compares the stock a pharmacy's robot table holds with the stock recorded in the pharmacy
 * database, using one of three database schemas. Each of the three set methods uses only its own
 * connection: Oracle, MySQL or SQL Server. Each one first clears both lists and checks whether a
 * robot table is present, then records the answer in tieneRobot. Only when a robot table is
 * present does it fill the two totals and the two lists, running its queries one after another and
 * closing each reader before the next command.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Oracle.ManagedDataAccess.Client;
using System.Data;
using MySql.Data.MySqlClient;
using System.Data.SqlClient;

namespace Victoria
{
    /// <summary>
    /// Clase para coger los medicamentos que van en el Robot
    /// </summary>
    public class Robot
    {
        /// <summary>
        /// True when the last set method found a robot table; the Farmanager method also requires
        /// that table to hold at least one row.
        /// </summary>
        public bool tieneRobot { get; set; }
        /// <summary>
        /// Summed robot stock from the last successful totals query; it keeps its previous value
        /// when that query's row can't be converted.
        /// </summary>
        public int totalEstupRobot { get; set; }
        public int totalEstupFarmacia { get; set; }
        /// <summary>
        /// Articles whose robot stock differs in either direction from the database stock, rebuilt
        /// from scratch on every set method call.
        /// </summary>
        public List<Producto> estupefacientes { get; set; }
        /// <summary>
        /// Articles whose robot stock is higher than the database stock; the query behind it
        /// differs per schema and need not be a subset of estupefacientes.
        /// </summary>
        public List<Producto> descuadresRobot { get; set; }
        public SqlConnection sqlServerCnn { get; set; }
        public MySqlConnection mySqlCnn { get; set; }
        public OracleConnection oracleCnn { get; set; }

        /// <summary>
        /// The connections are stored as given and never opened or closed here, so the caller must
        /// pass an open connection that matches the set method it will call.
        /// </summary>
        public Robot(SqlConnection sqlServerCnn = null, MySqlConnection mySqlCnn = null, OracleConnection oracleCnn = null)
        {
            this.sqlServerCnn = sqlServerCnn;
            this.mySqlCnn = mySqlCnn;
            this.oracleCnn = oracleCnn;
            estupefacientes = new List<Producto>();
            descuadresRobot = new List<Producto>();
        }

        /// <summary>
        /// Método para sacar los medicamentos que van en el robot.
        /// </summary>
        public void setRobotNixfarma()
        {
            // Clearing first stops repeated calls from piling up rows, and leaves both lists empty
            // when no robot table is found.
            estupefacientes.Clear();
            descuadresRobot.Clear();

            OracleCommand command;
            // all_tables lists only the tables visible to the connected user, so a robot table
            // this user can't see reads as no robot.
            String sql = "SELECT table_name FROM all_tables WHERE table_name = 'AC_ROBOT'";
            command = new OracleCommand(sql, oracleCnn);

           OracleDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                tieneRobot = true;
            }
            else
            {
                tieneRobot = false;
            }
            // Each reader is closed before the next command runs, because the connection generally
            // can't start a new command while a reader is still open.
            reader.Close();

            if (tieneRobot)
            {
                // Both common table expressions are aggregates with no GROUP BY, so the query
                // returns exactly one row with the two sums side by side.
                sql = "WITH QueryRobot AS" +
                    "(SELECT SUM(STOCK) as stockRobot FROM APPUL.AL_ESTUP_FM estup LEFT JOIN APPUL.AC_ROBOT r ON (r.ART_CODIGO = estup.CODIGO)), " +
                    "QueryFarmacia as " +
                    "(SELECT SUM(ACTUALES) as stockFarmacia FROM APPUL.AL_ESTUP_FM estup LEFT JOIN APPUL.AC_EXISTENCIAS e ON (e.ART_CODIGO = estup.CODIGO)) " +
                    "SELECT QueryRobot.stockRobot, QueryFarmacia.StockFarmacia FROM QueryRobot,QueryFarmacia";
                command = new OracleCommand(sql, oracleCnn);
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        try
                        {
                            // When a sum is NULL, the conversion throws and the empty catch skips
                            // it, so the totals keep whatever they held before the call.
                            totalEstupRobot = Convert.ToInt32(reader["stockRobot"]);
                            totalEstupFarmacia = Convert.ToInt32(reader["stockFarmacia"]);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                else
                {
                    totalEstupFarmacia = 0;
                    totalEstupRobot = 0;
                }

                reader.Close();
                // The inner join with AL_ESTUP_FM keeps only articles listed there, and HAVING
                // keeps an article only when its summed ACTUALES differs from the robot stock. For
                // example, robot 5 against a sum of 3 is kept, and 4 against 4 is dropped.
                sql = "SELECT r.ART_CODIGO as id, descripcion, r.STOCK as stockRobot, SUM(e.ACTUALES) as stock" +
                      " FROM APPUL.AC_ROBOT r" +
                      " INNER JOIN APPUL.AL_ESTUP_FM estup ON (r.ART_CODIGO = estup.CODIGO)" +
                      " INNER JOIN APPUL.AC_EXISTENCIAS e ON (e.ART_CODIGO = r.ART_CODIGO)" +
                      " WHERE estup.CODIGO IS NOT NULL" +
                      " GROUP BY r.ART_CODIGO, descripcion, r.STOCK" +
                      " HAVING SUM(e.ACTUALES) <> r.STOCK";
                command = new OracleCommand(sql, oracleCnn);
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        try
                        {
                            // Column index 1 is descripcion. A row whose values fail to convert is
                            // skipped, and the rest of the rows are still read.
                            estupefacientes.Add(new Producto(Convert.ToInt32(reader["id"]), reader.GetString(1), Convert.ToInt32(reader["stockRobot"]), Convert.ToInt32(reader["stock"]), 0, 0));
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                reader.Close();

                //Descripancias
                sql = "SELECT r.ART_CODIGO as id, descripcion, r.STOCK as stockRobot, SUM(e.ACTUALES) as stock" +
                          " FROM APPUL.AC_ROBOT r" +
                          " INNER JOIN APPUL.AC_EXISTENCIAS e ON (e.ART_CODIGO = r.ART_CODIGO)" +
                          " INNER JOIN APPUL.AB_ARTICULOS a ON (a.CODIGO = r.ART_CODIGO AND a.EMP_CODIGO = 'EMP1')" +
                          " WHERE e.FUC IS NOT NULL AND UBICACION = 'R'" +
                          " GROUP BY r.ART_CODIGO, descripcion, r.STOCK" +
                          " HAVING r.STOCK > SUM(e.ACTUALES)";
                // This query keeps articles whose robot stock exceeds the summed ACTUALES,
                // filtered to EMP_CODIGO 'EMP1', a non-null FUC and UBICACION 'R'. It doesn't join
                // AL_ESTUP_FM, so it can list articles that estupefacientes leaves out. With robot
                // 5 against a sum of 3, an article lands in both lists.
                command = new OracleCommand(sql, oracleCnn);
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        try
                        {
                            descuadresRobot.Add(new Producto(Convert.ToInt32(reader["id"]), reader.GetString(1), Convert.ToInt32(reader["stockRobot"]), Convert.ToInt32(reader["stock"]), 0, 0));
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                reader.Close();
            }
        }

        /// <summary>
        /// Método para sacar los medicamentos que van en el robot.
        /// </summary>
        public void setRobotFarmanager()
        {
            estupefacientes.Clear();
            descuadresRobot.Clear();

            MySqlCommand command;
            // Two checks are needed here: that the table exists in the gesql schema, and then,
            // through LIMIT 1, that it holds at least one row. An existing but empty table counts
            // as no robot.
            string sql = "SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'gesql' AND TABLE_NAME = 'gesstockrobot';";
            command = new MySqlCommand(sql, mySqlCnn);
            MySqlDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                //Comprobación de si tiene la base de datos la tabla con los medicamentos que van en el Robot
                reader.Close();
                sql = "SELECT * FROM gesstockrobot LIMIT 1;";
                command = new MySqlCommand(sql, mySqlCnn);
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    tieneRobot = true;
                }
                else
                {
                    tieneRobot = false;
                }
                reader.Close();
            }
            else
            {
                tieneRobot = false;
                reader.Close();
            }

            if (tieneRobot)
            {
                // The two scalar subqueries produce one row aliased stockRobot and stockFarmatic,
                // each limited to articles whose ndispensacion is 5 in ges101.
                sql = "SELECT(SELECT SUM(sr.istock) as stockRobot FROM gesstockrobot sr LEFT JOIN ges101 ar ON (ar.idarticulo = sr.idarticulo) WHERE ar.ndispensacion = 5) as stockRobot, " +
                    "(SELECT SUM(ar.istock) as stockFarmacia FROM ges106 ar LEFT JOIN ges101 arAux ON (ar.idarticulo = arAux.idarticulo) WHERE arAux.ndispensacion = 5) as stockFarmatic;";
                command = new MySqlCommand(sql, mySqlCnn);

                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        try
                        {
                            // Values go through ToString before conversion, so a NULL sum or a
                            // non-integer text fails. The catch then leaves both totals as they
                            // were.
                            totalEstupRobot = Convert.ToInt32(reader["stockRobot"].ToString());
                            totalEstupFarmacia = Convert.ToInt32(reader["stockFarmatic"].ToString());
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                else
                {
                    totalEstupRobot = 0;
                    totalEstupFarmacia = 0;
                }
                reader.Close();

                //Se consigue los medicamentos que tiene Robot
                sql = "SELECT ar.idarticulo,cnombre as descripcion,SUBSTRING(sr.ccodigo,7,6) as id,sr.istock as stockRobot,SUM(arAux.istock) as stock, " +
                    "IF(LENGTH(arCod.ccodigo) = 13, SUBSTRING(arCod.ccodigo,7,6),ar.idarticulo) as CIP " +
                    "FROM gesstockrobot sr INNER JOIN ges101 ar ON (ar.idarticulo = sr.idarticulo) LEFT JOIN ges103 arCod ON (ar.idarticulo = arCod.idarticulo AND lprincipal = 1) " +
                    "INNER JOIN ges106 arAux ON (arAux.idarticulo = sr.idarticulo) WHERE ar.ndispensacion = 5 GROUP BY ar.idarticulo HAVING sr.istock <> stock";
                // This query returns, for each article with ndispensacion 5, the ges106 stock
                // summed per article, keeping rows where it differs from sr.istock. CIP is
                // characters 7 to 12 of the principal ges103 code when that code is 13 characters
                // long, otherwise the idarticulo. For example, the code "ABCDEF123456X" gives
                // "123456".
                command = new MySqlCommand(sql, mySqlCnn);
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        try
                        {
                            // The product id comes from the CIP column, not from the id alias,
                            // which is selected but never read.
                            estupefacientes.Add(new Producto(Convert.ToInt32(reader.GetString(reader.GetOrdinal("CIP"))),
                                reader["descripcion"].ToString(), Convert.ToInt32(reader["stockRobot"].ToString()), Convert.ToInt32(reader["stock"].ToString()), 0, 0));
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                reader.Close();

                //Descripancias
                sql = "SELECT ar.idarticulo,cnombre as descripcion,SUBSTRING(sr.ccodigo,7,6) as id,sr.istock as stockRobot,SUM(arAux.istock) as stock," +
                    "IF(LENGTH(arCod.ccodigo) = 13, SUBSTRING(arCod.ccodigo,7,6),ar.idarticulo) as CIP" +
                    " FROM gesstockrobot sr " +
                    "INNER JOIN ges101 ar ON (ar.idarticulo = sr.idarticulo) LEFT JOIN ges103 arCod ON (ar.idarticulo = arCod.idarticulo AND lprincipal = 1) " +
                    "INNER JOIN ges106 arAux ON (arAux.idarticulo = sr.idarticulo) " +
                    "GROUP BY ar.idarticulo HAVING sr.istock > stock";
                // Unlike the previous query, this one has no ndispensacion filter, so it covers
                // every robot article whose stock exceeds its summed ges106 stock.
                command = new MySqlCommand(sql, mySqlCnn);
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        try
                        {
                            // Rows whose CIP, stock or robot stock can't be turned into an int are
                            // skipped silently.
                            descuadresRobot.Add(new Producto(Convert.ToInt32(reader.GetString(reader.GetOrdinal("CIP"))),
                        reader["descripcion"].ToString(), Convert.ToInt32(reader["stockRobot"].ToString()), Convert.ToInt32(reader["stock"].ToString()), 0, 0));
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
                reader.Close();
            }
        }

        /// <summary>
        /// Método para sacar los medicamentos que van en el robot.
        /// </summary>
        public void setRobotFarmatic()
        {
            estupefacientes.Clear();
            descuadresRobot.Clear();
            SqlCommand command;
            // Only the table's existence is checked here; an empty ArticuRowa still sets
            // tieneRobot.
            string sql = "SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'ArticuRowa';";
            command = new SqlCommand(sql, sqlServerCnn);
            // Each command in this method allows 60 seconds before timing out.
            command.CommandTimeout = 60;
            SqlDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                tieneRobot = true;
            }
            else
            {
                tieneRobot = false;
            }
            reader.Close();

            if (tieneRobot)
            {
                // COALESCE turns a NULL sum into 0, so when no matching rows exist both totals
                // become 0 instead of failing conversion.
                sql = "SELECT COALESCE(SUM(ar.stock),0) as stockRobot, COALESCE(SUM(a.StockActual),0) as stockFarmatic FROM ArticuRowa ar LEFT JOIN Articu a ON(ar.IdArticu = a.IdArticu) WHERE a.Estupefaciente = 1";
                command = new SqlCommand(sql, sqlServerCnn);
                command.CommandTimeout = 60;
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        try
                        {
                            totalEstupRobot = Convert.ToInt32(reader["stockRobot"]);
                            totalEstupFarmacia = Convert.ToInt32(reader["stockFarmatic"]);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                else
                {
                    totalEstupRobot = 0;
                    totalEstupFarmacia = 0;
                }
                reader.Close();

                //Se consigue los medicamentos que tiene Robot
                sql = "SELECT ar.IdArticu as id, a.descripcion as descripcion, ar.stock as stockRobot, a.StockActual as stock" +
                      " FROM ArticuRowa ar LEFT JOIN Articu a ON (ar.IdArticu = a.IdArticu)" +
                      " WHERE ar.stock <> a.StockActual AND a.Estupefaciente = 1";
                // This compares each ArticuRowa row directly with Articu.StockActual, without
                // summing, and keeps only rows where Estupefaciente is 1 and the two stocks
                // differ.
                command = new SqlCommand(sql, sqlServerCnn);
                command.CommandTimeout = 60;
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        try
                        {
                            estupefacientes.Add(new Producto(Convert.ToInt32(reader["id"]), reader["descripcion"].ToString(), Convert.ToInt32(reader["stockRobot"]), Convert.ToInt32(reader["stock"]), 0, 0));
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                reader.Close();

                //Descripancias
                sql = "SELECT ar.IdArticu as id, a.descripcion as descripcion, ar.stock as stockRobot, a.StockActual as stock" +
                      " FROM ArticuRowa ar LEFT JOIN Articu a ON (ar.IdArticu = a.IdArticu)" +
                      " WHERE ar.stock > a.StockActual";
                // There is no Estupefaciente filter here, so any robot article whose stock is
                // above StockActual is listed. For example, 6 against 2 is listed and 2 against 6
                // is not.
                command = new SqlCommand(sql, sqlServerCnn);
                command.CommandTimeout = 60;
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        try
                        {
                            // A row with a NULL or unconvertible value is dropped by the empty
                            // catch, and reading continues with the next row.
                            descuadresRobot.Add(new Producto(Convert.ToInt32(reader["id"]), reader["descripcion"].ToString(), Convert.ToInt32(reader["stockRobot"]), Convert.ToInt32(reader["stock"]), 0, 0));
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
                reader.Close();
            }
        }
    }
}
