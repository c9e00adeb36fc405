/*
 * Builds five product lists from one of three databases. setStockNixfarma queries Oracle,
 * setStockFarmanager queries MySQL and setStockFarmatic queries SQL Server, each through the
 * connection passed to the constructor, so only the connection for the method being called has to
 * be set. Each method clears its lists and then runs its queries one after another, closing each
 * reader before creating the next command. Every row becomes a Producto, and a row whose
 * conversion throws is skipped without notice. Queries that look at "today" use the date captured
 * once in the constructor.
 */
using MySql.Data.MySqlClient;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Windows;

namespace Victoria
{
	public class Stock
	{
		/// <summary>
		/// Taken once from Utils.obtenerFecha when the object is built, and anyo, dia and mes are
		/// derived from it. An instance kept past midnight therefore keeps querying the earlier
		/// day.
		/// </summary>
		private DateTime time;
		private int anyo;
		private string dia;
		private string mes;
		
		/// <summary>
		/// Only the constructor assigns these lists. The set methods clear and refill the same
		/// instances, so a caller holding a reference sees the new contents.
		/// </summary>
		public List<Producto> margenNegativo { get; set; }
		public List<Producto> margenMenor10 { get; set; }

		public List<Producto> stockMenor0 { get; set; }
		public List<Producto> posiblesFaltas { get; set; }

		/// <summary>
		/// Cleared and filled only by setStockFarmanager; the other two methods leave it untouched.
		/// </summary>
		public List<Producto> ventasStock { get; set; }

		public SqlConnection sqlServerCnn { get; set; }
		public MySqlConnection mySqlCnn { get; set; }
		public OracleConnection oracleCnn { get; set; }

		/// <summary>
		/// Every connection is optional, and each one is read only by its matching set method.
		/// </summary>
		public Stock(SqlConnection sqlServerCnn = null, MySqlConnection mySqlCnn = null, OracleConnection oracleCnn = null)
		{
			this.sqlServerCnn = sqlServerCnn;
			this.mySqlCnn = mySqlCnn;
			this.oracleCnn = oracleCnn;

			this.margenNegativo = new List<Producto>();
			this.margenMenor10 = new List<Producto>();
			this.stockMenor0 = new List<Producto>();
			this.posiblesFaltas = new List<Producto>();
			this.ventasStock = new List<Producto>();

			this.time = Utils.Instance.obtenerFecha();

			this.anyo = this.time.Year;
			// Day and month are zero-padded to two digits (5 becomes "05"), so the date literals
			// built in the queries have a fixed width.
			this.dia = this.time.Day.ToString().PadLeft(2, '0');
			this.mes = this.time.Month.ToString().PadLeft(2, '0');
		}

		public void setStockNixfarma()
		{
			margenNegativo.Clear();
			margenMenor10.Clear();
			stockMenor0.Clear();
			posiblesFaltas.Clear();
			// Lists articles whose summed stock is positive and whose PUC_ES exceeds
			// ART_PVP_EUROS. An article with no AC_EXISTENCIAS rows has a null sum and fails the
			// HAVING test.
			string qry = "SELECT a.ART_CODIGO as IdArticu,ART_DESCRIPCION as Descripcion, ART_PVP_EUROS, a.PUC_ES, a.FUC, " +
					"SUM(ACTUALES) as stockTotal FROM APPUL.AB_ARTICULOS_FICHA_E a LEFT JOIN APPUL.AC_EXISTENCIAS e " +
					"ON (a.ART_CODIGO = e.ART_CODIGO) GROUP BY a.ART_CODIGO,ART_DESCRIPCION, ART_PVP_EUROS, a.PUC_ES, a.FUC " +
					"HAVING SUM(ACTUALES) > 0 AND a.PUC_ES > ART_PVP_EUROS AND SUBSTR(a.FUC,7) > 17";
			OracleCommand cmd = new OracleCommand(qry, oracleCnn);
			OracleDataReader rdr = cmd.ExecuteReader();
			if (rdr.HasRows)
			{
				while (rdr.Read())
				{
					try
					{
						// Column 1 is the description. If IdArticu does not convert to int, the
						// empty catch drops the row.
						margenNegativo.Add(new Producto(Convert.ToInt32(rdr["IdArticu"]), rdr.GetString(1), 0, 0, 0, 0));
					}
					catch (Exception)
					{
					}
				}
			}
			// The reader is closed before the next ExecuteReader on the same connection, because
			// the next query cannot use the connection while this reader is open.
			rdr.Close();

			// Keeps articles whose margin is below ten percent of the price. With price 10 and
			// PUC_ES 9.5, the gap of 0.5 is under 1 and the article is listed; with PUC_ES 8, the
			// gap of 2 is not under 1.
			qry = "SELECT a.ART_CODIGO as IdArticu,ART_DESCRIPCION as Descripcion, ART_PVP_EUROS, a.PUC_ES, a.FUC, " +
					"SUM(ACTUALES) as stockTotal FROM APPUL.AB_ARTICULOS_FICHA_E a LEFT JOIN APPUL.AC_EXISTENCIAS e " +
					"ON (a.ART_CODIGO = e.ART_CODIGO) GROUP BY a.ART_CODIGO,ART_DESCRIPCION, ART_PVP_EUROS, a.PUC_ES, a.FUC " +
					"HAVING SUM(ACTUALES) > 0 AND ART_PVP_EUROS > a.PUC_ES AND ART_PVP_EUROS - a.PUC_ES < ART_PVP_EUROS * 0.1 AND SUBSTR(a.FUC,7) > 17";
			cmd = new OracleCommand(qry, oracleCnn);
			rdr = cmd.ExecuteReader();
			if (rdr.HasRows)
			{
				while (rdr.Read())
				{
					try
					{
						margenMenor10.Add(new Producto(Convert.ToInt32(rdr["IdArticu"]), rdr.GetString(1), 0, 0, 0, 0));
					}
					catch (Exception)
					{
					}
				}
			}
			rdr.Close();

			// Keeps only negative totals strictly between -50 and 0; a total of -50 or lower is
			// left out.
			qry = "SELECT a.ART_CODIGO as IdArticu,ART_DESCRIPCION as Descripcion,SUM(ACTUALES) FROM APPUL.AB_ARTICULOS_FICHA_E a LEFT JOIN APPUL.AC_EXISTENCIAS e ON (a.ART_CODIGO = e.ART_CODIGO) " +
					"GROUP BY a.ART_CODIGO,ART_DESCRIPCION " +
					"HAVING SUM(ACTUALES) < 0 AND SUM(ACTUALES) > -50";
			cmd = new OracleCommand(qry, oracleCnn);
			rdr = cmd.ExecuteReader();
			if (rdr.HasRows)
			{
				while (rdr.Read())
				{
					try
					{
						stockMenor0.Add(new Producto(Convert.ToInt32(rdr["IdArticu"]), rdr.GetString(1), 0,0,0,0));
					}
					catch (Exception)
					{
					}
				}
			}
			rdr.Close();

			// Reads today's shortage lines. The literal is dd/MM/yy, and Substring(2, 2) keeps the
			// last two digits of the four-digit year.
			qry = "SELECT f.ARTICULO as IdArticu, a.Descripcion FROM APPUL.AH_LIN_FALTAS f LEFT JOIN APPUL.AB_ARTICULOS a ON (a.CODIGO = f.ARTICULO) WHERE " +
				"FECHA = '" + this.dia + "/" + this.mes + "/" + this.anyo.ToString().Substring(2, 2) + "' GROUP BY f.ARTICULO,a.Descripcion";
			cmd = new OracleCommand(qry, oracleCnn);
			rdr = cmd.ExecuteReader();
			if (rdr.HasRows)
			{
				while (rdr.Read())
				{
					try
					{
						posiblesFaltas.Add(new Producto(Convert.ToInt32(rdr["IdArticu"]), rdr.GetString(1), 0,0,0,0));
					}
					catch (Exception)
					{
					}
				}
			}
			rdr.Close();
		}

		/// <summary>
		/// Unlike the other two methods, this one also clears and fills ventasStock.
		/// </summary>
		public void setStockFarmanager()
		{
			margenNegativo.Clear();
			margenMenor10.Clear();
			stockMenor0.Clear();
			posiblesFaltas.Clear();
			ventasStock.Clear();

			string qry;
			MySqlCommand cmd;
			// CIP is characters 7–12 of the principal code when that code has 13 characters, and
			// the internal idarticulo otherwise. Pvp is the first positive value of bpvp1 to
			// bpvp3, falling back to bpvp4. The query keeps articles with positive stock whose
			// bpcm exceeds that price.
			qry = "SELECT ar.idarticulo,cnombre as Descripcion,IF(LENGTH(arCod.ccodigo) = 13, SUBSTRING(arCod.ccodigo,7,6),ar.idarticulo) as CIP,IF(LENGTH(arAux.ccodigo) = 13, SUBSTRING(arAux.ccodigo,7,6),ar.idarticulo) as IdArticu,IF(bpvp1 > 0, bpvp1, IF(bpvp2 > 0, bpvp2, "
				+ "IF(bpvp3 > 0, bpvp3, bpvp4))) as Pvp,bpcm as puc,SUM(arAux.istock) as StockTotal FROM ges101 ar LEFT JOIN ges103 arCod ON (ar.idarticulo = arCod.idarticulo AND lprincipal = 1) INNER JOIN ges106 arAux ON (ar.idarticulo = "
				+ "arAux.idArticulo) WHERE lcontrolstock = 1 GROUP BY ar.idarticulo HAVING StockTotal> 0 and bpcm > Pvp";
			cmd = new MySqlCommand(qry, this.mySqlCnn);
			MySqlDataReader rdr = cmd.ExecuteReader();
			if (rdr.HasRows)
			{
				while (rdr.Read())
				{
					try
					{
						// The list is keyed by CIP, not by idarticulo.
						margenNegativo.Add(new Producto(Convert.ToInt32(rdr.GetString(rdr.GetOrdinal("CIP"))), rdr["Descripcion"].ToString(), 0, 0, 0, 0));
					}
					catch (Exception)
					{
					}
				}
			}
			rdr.Close();

			// Here the price is the largest of the four bpvp columns rather than the first
			// positive one, so the two margin lists can compare against different prices for the
			// same article.
			qry = "SELECT ar.idarticulo,cnombre as Descripcion,IF(LENGTH(arCod.ccodigo) = 13, SUBSTRING(arCod.ccodigo,7,6),ar.idarticulo) as CIP,IF(LENGTH(arAux.ccodigo) = 13, SUBSTRING(arAux.ccodigo,7,6),ar.idarticulo) as IdArticu,GREATEST(bpvp1,bpvp2,bpvp3,bpvp4) as pvp,bpcm,SUM(arAux.istock) as StockTotal FROM ges101 ar " +
				"LEFT JOIN ges103 arCod ON (ar.idarticulo = arCod.idarticulo AND lprincipal = 1) INNER JOIN ges106 arAux ON (ar.idarticulo = arAux.idArticulo) WHERE lcontrolstock = 1 GROUP BY ar.idarticulo HAVING StockTotal> 0 AND Pvp > bpcm AND Pvp - bpcm < Pvp * 0.1;";
			cmd = new MySqlCommand(qry, this.mySqlCnn);
			rdr = cmd.ExecuteReader();
			if (rdr.HasRows)
			{
				while (rdr.Read())
				{
					try
					{
						margenMenor10.Add(new Producto(Convert.ToInt32(rdr.GetString(rdr.GetOrdinal("CIP"))), rdr["Descripcion"].ToString(), 0, 0, 0, 0));
					}
					catch (Exception)
					{
					}
				}
			}
			rdr.Close();

			// Keeps any negative total, with no lower bound, unlike the Oracle query.
			qry = "SELECT ar.idarticulo,cnombre as Descripcion,IF(LENGTH(arCod.ccodigo) = 13, SUBSTRING(arCod.ccodigo,7,6),ar.idarticulo) as CIP,IF(LENGTH(arAux.ccodigo) = 13, SUBSTRING(arAux.ccodigo,7,6),ar.idarticulo) as IdArticu,SUM(arAux.istock) as StockTotal " +
				"FROM ges101 ar LEFT JOIN ges103 arCod ON (ar.idarticulo = arCod.idarticulo AND lprincipal = 1) INNER JOIN ges106 arAux ON (ar.idarticulo = arAux.idArticulo) WHERE lcontrolstock = 1 GROUP BY ar.idarticulo HAVING StockTotal<0;";
			cmd = new MySqlCommand(qry, this.mySqlCnn);
			rdr = cmd.ExecuteReader();
			if (rdr.HasRows)
			{
				while (rdr.Read())
				{
					try
					{
						stockMenor0.Add(new Producto(Convert.ToInt32(rdr.GetString(rdr.GetOrdinal("CIP"))), rdr["Descripcion"].ToString(), 0, 0, 0, 0));
					}
					catch (Exception)
					{
					}
				}
			}
			rdr.Close();

			// Reads today's shortages, with the date literal in yyyy-MM-dd so it compares with
			// DATE(dfecha).
			qry = "SELECT f.idarticulo,cnombre as Descripcion,stock,IF(LENGTH(arCod.ccodigo) = 13, SUBSTRING(arCod.ccodigo,7,6),ar.idarticulo) as CIP,IF(LENGTH(arAux.ccodigo) = 13, SUBSTRING(arAux.ccodigo,7,6),ar.idarticulo) as IdArticu FROM faltas f " +
				"LEFT JOIN ges101 ar ON (ar.idarticulo = f.idarticulo) LEFT JOIN ges103 arCod ON (ar.idarticulo = arCod.idarticulo AND lprincipal = 1) INNER JOIN ges106 arAux ON (ar.idarticulo = arAux.idArticulo) WHERE " +
				"DATE(dfecha) = '" + this.anyo.ToString() + "-" + this.mes + "-" + this.dia + "' AND lcontrolstock = 1 GROUP BY f.idarticulo ORDER BY dfecha DESC";
			cmd = new MySqlCommand(qry, this.mySqlCnn);
			rdr = cmd.ExecuteReader();
			if (rdr.HasRows)
			{
				while (rdr.Read())
				{
					try
					{
						posiblesFaltas.Add(new Producto(Convert.ToInt32(rdr.GetString(rdr.GetOrdinal("CIP"))), rdr["Descripcion"].ToString(), 0, 0, 0, 0));
					}
					catch (Exception)
					{
					}
				}
			}
			rdr.Close();

			// tmp1 totals stock per article. tmp2 sums units per calendar day since the same date
			// one year earlier, keeps the best day as maxVentas, and divides the total by 300 and
			// rounds it to get mediaVentasDia. An article is listed when its best day exceeds
			// current stock: stock 3 with a best day of 5 units is listed, stock 5 is not.
			// mediaVentasDia > 0 requires at least 150 units over the period.
			qry = "SELECT tmp1.idarticulo,tmp1.Descripcion,tmp1.IdArticu,tmp1.StockTotal,tmp2.maxVentas,tmp2.mediaVentasDia AS mediaVentasDia,tmp1.CIP FROM (" +
				"SELECT ar.idarticulo, ar.cnombre as Descripcion, IF(LENGTH(arAux.ccodigo) = 13, SUBSTRING(arAux.ccodigo, 7, 6), ar.idarticulo) as IdArticu, " +
				"SUM(arAux.istock) as StockTotal, IF(LENGTH(arCod.ccodigo) = 13, SUBSTRING(arCod.ccodigo,7,6),ar.idarticulo) as CIP FROM ges101 ar LEFT JOIN ges103 arCod ON " +
				"(ar.idarticulo = arCod.idarticulo AND lprincipal = 1)  INNER JOIN ges106 arAux ON(ar.idarticulo = arAux.idArticulo) WHERE lcontrolstock = 1 GROUP BY ar.idarticulo" +
				") tmp1 INNER JOIN (SELECT idarticulo, max(s.unidadesDia) AS maxVentas, ROUND(sum(s.unidadesDia) / 300) as mediaVentasDia " +
				"FROM( SELECT idarticulo, tfechahora, sum(iunidades) as unidadesDia " +
				"FROM ges302 lv LEFT JOIN ges301 v ON(lv.idoperacion = v.idoperacion) WHERE DATE(tfechahora) > '" + (this.anyo - 1).ToString() + "-" + this.mes + "-" + this.dia + "' " +
				"GROUP BY idarticulo, DATE(tfechahora)) as s GROUP BY s.idarticulo) tmp2 ON tmp1.idarticulo = tmp2.idarticulo " +
                "WHERE tmp1.idarticulo <> 146744 AND maxVentas > StockTotal AND maxVentas > 0 AND mediaVentasDia > 0";
			cmd = new MySqlCommand(qry, this.mySqlCnn);
			rdr = cmd.ExecuteReader();
			if (rdr.HasRows)
			{
				while (rdr.Read())
				{
					try
					{
						// The values after the description are 0, stock, mean and best day. A
						// non-numeric value in any of them drops the row.
						ventasStock.Add(new Producto(Convert.ToInt32(rdr.GetString(rdr.GetOrdinal("CIP"))), rdr["Descripcion"].ToString(), 0, Convert.ToInt32(rdr["StockTotal"].ToString()), Convert.ToInt32(rdr["mediaVentasDia"].ToString()), Convert.ToInt32(rdr["maxVentas"].ToString())));
					}
					catch (Exception)
					{
					}
				}
			}
			rdr.Close();
		}

		/// <summary>
		/// Reads the Articu table directly, and each command gets a 60-second timeout.
		/// </summary>
		public void setStockFarmatic()
		{
			margenNegativo.Clear();
			margenMenor10.Clear();
			stockMenor0.Clear();
			posiblesFaltas.Clear();

			string qry;
			SqlCommand cmd;

			qry = "SELECT IdArticu,Descripcion,Pvp,puc FROM Articu WHERE StockActual > 0 AND Puc > Pvp";
			cmd = new SqlCommand(qry, this.sqlServerCnn);
			cmd.CommandTimeout = 60;
			SqlDataReader rdr = cmd.ExecuteReader();
			if (rdr.HasRows)
			{
				while (rdr.Read())
				{
					try
					{
						margenNegativo.Add(new Producto(Convert.ToInt32(rdr["IdArticu"]), rdr["Descripcion"].ToString(), 0, 0, 0, 0));
					}
					catch (Exception)
					{
					}
				}
			}
			rdr.Close();

			// Applies the same under-ten-percent margin rule, this time to Pvp and Puc.
			qry = "SELECT IdArticu,Descripcion,Pvp,puc FROM Articu WHERE StockActual > 0 AND Pvp > Puc AND Pvp - Puc < Pvp * 0.1;";
			cmd = new SqlCommand(qry, this.sqlServerCnn);
			cmd.CommandTimeout = 60;
			rdr = cmd.ExecuteReader();
			if (rdr.HasRows)
			{
				while (rdr.Read())
				{
					try
					{
						margenMenor10.Add(new Producto(Convert.ToInt32(rdr["IdArticu"]), rdr["Descripcion"].ToString(), 0, 0, 0, 0));
					}
					catch (Exception)
					{
					}
				}
			}
			rdr.Close();

			qry = "SELECT IdArticu,Descripcion FROM Articu WHERE StockActual < 0;";
			cmd = new SqlCommand(qry, this.sqlServerCnn);
			cmd.CommandTimeout = 60;
			rdr = cmd.ExecuteReader();
			if (rdr.HasRows)
			{
				while (rdr.Read())
				{
					try
					{
						stockMenor0.Add(new Producto(Convert.ToInt32(rdr["IdArticu"]), rdr["Descripcion"].ToString(), 0, 0, 0, 0));
					}
					catch (Exception)
					{
					}
				}
			}
			rdr.Close();

			// Keeps articles sold today that now have zero stock and zero minimum stock. FechaHora
			// is formatted with style 105 (dd-mm-yyyy) so it can be compared with the literal.
			qry = "SELECT a.IdArticu, a.Descripcion FROM LineaVenta LV INNER JOIN Articu a ON (lv.Codigo = a.IdArticu) INNER JOIN Venta v ON (v.IdVenta = lv.IdVenta) " +
				"WHERE CONVERT(VARCHAR(10), FechaHora, 105) = '" + this.dia + "-" + this.mes + "-" + this.anyo.ToString() + "' AND " +
				"a.StockActual = 0 AND a.StockMinimo = 0 GROUP BY a.IdArticu, a.Descripcion ORDER BY a.IdArticu ASC";
			cmd = new SqlCommand(qry, this.sqlServerCnn);
			cmd.CommandTimeout = 60;
			rdr = cmd.ExecuteReader();
			if (rdr.HasRows)
			{
				while (rdr.Read())
				{
					try
					{
						posiblesFaltas.Add(new Producto(Convert.ToInt32(rdr["IdArticu"]), rdr["Descripcion"].ToString(), 0, 0, 0, 0));
					}
					catch (Exception)
					{
					}
				}
			}

			rdr.Close();
		}
	}
}
