/*
 * Shared helpers reached through one static instance. They append timestamped lines to
 * errorLog.txt, read the current time from a network clock, forward error and update notices to
 * Data, copy and delete .accdb files, map a number to Software, cap percentages and check
 * administrator membership. Each method that touches files, the network or Data catches its own
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Security.Principal;

namespace Victoria
{
	using IO = System.IO;
	
	public enum Software
	{
		Farmatic = 0,
		Nixfarma = 1,
		Farmanager = 2,
		Unycop = 3
	}
	
	public class Utils
	{
		private static readonly Utils _instance = new Utils();

		private Utils()
		{
		}

		public static Utils Instance
		{
			get { return _instance; }
		}

		public void logError(string error)
		{
			try
			{
				// The relative path puts the log in the process's current directory, and a failed
				// write is dropped so logging never throws.
				string texto = DateTime.Now.ToString() + " - " + error + Environment.NewLine;
				IO.File.AppendAllText("errorLog.txt", texto);
			}
			catch (Exception)
			{

			}
		}

		public DateTime obtenerFecha()
		{
			// Fecha UTC, impuesta por el servidor
			try
			{
				using TcpClient client = new TcpClient("time.nist.gov", 13);
				using System.IO.StreamReader reader = new System.IO.StreamReader(client.GetStream());
				string response = reader.ReadToEnd();
				// Characters 7–23 of the daytime reply hold the yy-MM-dd HH:mm:ss stamp. Any
				// connection, length or parse failure falls back to the local clock.
				string utcDateTimeString = response.Substring(7, 17);
				// AssumeUniversal without AdjustToUniversal returns the value converted to local
				// time, the same kind of value as the fallback.
				return DateTime.ParseExact(utcDateTimeString, "yy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
			}catch (Exception)
			{
				return DateTime.Now;
			}
		}

		public void notifica_error(string msgError)
		{
			try
			{
				Data ma = new Data();
				ma.envia_error(msgError);
			}catch (Exception)
			{
				Instance.logError("Ha ocurrido un problema al notificar un error");
			}
		}
		
		public void notifica_actualizacion(string version)
		{
			try
			{
				Data ma = new Data();
				ma.envia_actualizacion(version);
			} catch (Exception)
			{
				Instance.logError("Ha ocurrido un problema al notificar una actualización");
			}
		}

		public bool copiaBD(string bdName)
		{
			try
			{
				// File.Copy does not overwrite, so an existing copy in the working directory makes
				// this return false.
				IO.File.Copy(@"C:\Farmawin\" + bdName + ".accdb", bdName + ".accdb");
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public bool borrarBD(string bdName)
		{
			try
			{
				IO.File.Delete(bdName + ".accdb");
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public Software getSoftwareByIndex(int index)
		{
			Software so = Software.Farmatic;
			switch (index)
			{
				case 0:
					so = Software.Farmatic;
					break;
				case 1:
					so = Software.Nixfarma;
					break;
				case 2:
					so = Software.Farmanager;
					break;
				case 3:
					so = Software.Unycop;
					break;
				default:
					so = Software.Farmatic;
					break;
			}
			return so;
		}

		/// <summary>
		/// Only the upper bound is clamped: 1200 becomes 999.99, while negative values pass through
		/// unchanged.
		/// </summary>
		public double checkPorcentaje(double porcentaje)
		{
			if (porcentaje > 999.99)
			{
				return 999.99;
			}
			return porcentaje;
		}
		
		public bool IsCurrentUserInAdminGroup()
		{
			IEnumerable<System.Security.Claims.Claim> claims = new WindowsPrincipal(WindowsIdentity.GetCurrent()).Claims;
			string adminClaimID = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value;
			return claims.Any(c => c.Value == adminClaimID);
		}
	}
}
