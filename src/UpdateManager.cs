/*
 * Runs the AutoUpdater.NET check through one shared instance. checkUpdate chooses the x64 or x86
 * feed by process bitness and starts the check with that feed's credentials. The library then
 * calls AutoUpdaterOnCheckForUpdateEvent with the result, and that handler decides whether to
 * download, records the outcome in updateStatus and reports problems through Utils. Callers can
 * set manualUpdate before checkUpdate; it is cleared after every handled result or failed start,
 * so it applies to a single check.
 */
using AutoUpdaterDotNET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Interop;

namespace Victoria
{
	using IO = System.IO;
	
	public enum UpdateStatus
	{
		NoUpdate,
		UpdateAvailable,
		NoAdmin,
		NetworkProblem,
		UnknownError
	}
	
	public sealed class UpdateManager
	{
		private static readonly UpdateManager _instance = new UpdateManager();

		private readonly string DEVELOP_URL_X64 = "ftp://ftp.updates.example:21/VictoriaDevUpdaterx64.xml";
		private readonly string PRODUCTION_URL_X64 = "ftp://ftp.updates.example:21/VictoriaUpdaterx64.xml";

		private readonly string DEVELOP_URL_X86 = "ftp://ftp.updates.example:21/VictoriaDevUpdaterx86.xml";
		private readonly string PRODUCTION_URL_X86 = "ftp://ftp.updates.example:21/VictoriaUpdaterx86.xml";
		
		private readonly string DEVELOP_USER = "DEV_FTP_USER_PLACEHOLDER";
		private readonly string DEVELOP_PASS = "FTP_PASSWORD_PLACEHOLDER";
		private readonly string PRODUCTION_USER = "FTP_USER_PLACEHOLDER";
		private readonly string PRODUCTION_PASS = "FTP_PASSWORD_PLACEHOLDER";

		private readonly bool isProduction;
		public bool manualUpdate = false;
		public UpdateStatus updateStatus { get; set; }

		private UpdateManager()
		{
			this.updateStatus = UpdateStatus.NoUpdate;
			// The library shows no error dialogs of its own; the handler logs and reports errors
			// instead.
			AutoUpdater.RunUpdateAsAdmin = false;
			AutoUpdater.ReportErrors = false;
			AutoUpdater.CheckForUpdateEvent += this.AutoUpdaterOnCheckForUpdateEvent;
			// isProduction is fixed to true here, so checkUpdate selects the production feed and
			// credentials.
			this.isProduction = true;
		}

		public static UpdateManager Instance
		{
			get { return _instance; }
		}

		private void AutoUpdaterOnCheckForUpdateEvent(UpdateInfoEventArgs args)
		{
			try
			{
				if (args.Error == null)
				{
					// A download is considered only for members of the administrators group or
					// when manualUpdate is set. Otherwise an available update is reported as
					// needing admin rights.
					if (args.IsUpdateAvailable && (Utils.Instance.IsCurrentUserInAdminGroup() || manualUpdate))
					{
						// CurrentVersion needs at least four dot-separated parts. Part 3,
						// left-padded to five digits, gives the year as "2" plus its first three
						// digits and the month from its last two. Part 4, padded the same way,
						// gives the day from its first two digits and a software index from its
						// last three. A non-numeric part or an invalid date throws into the catch
						// below.
						string[] versionArray = args.CurrentVersion.Split('.');
						List<string> versionList = versionArray.ToList();

						string aux = versionList[2].PadLeft(5, '0');
						string aux2 = versionList[3].PadLeft(5, '0');

						int softwareNumber = Convert.ToInt32(aux2.Substring(2, 3));

						DateTime versionDate = new DateTime(Convert.ToInt32("2" + aux.Substring(0, 3)), Convert.ToInt32(aux.Substring(3, 2)), Convert.ToInt32(aux2.Substring(0, 2)));

						string cliente = Config.Instance.getCliente();
						// The first character of the client string is skipped: characters 1–4 are
						// the year, 5–6 the month and 7–8 the day.
						DateTime clienteDate = new DateTime(Convert.ToInt32(cliente.Substring(1, 4)), Convert.ToInt32(cliente.Substring(5, 2)), Convert.ToInt32(cliente.Substring(7, 2)));

						// On first execution the update is downloaded regardless of dates.
						// Otherwise the build date must be later than the client date, and the
						// software index must be 999 or map through getSoftwareByIndex to the
						// configured software.
						if (Config.Instance.isFirstExecution || (versionDate > clienteDate && (softwareNumber == 999 || Utils.Instance.getSoftwareByIndex(softwareNumber) == Config.Instance.getSoftware())))
						{
							if (AutoUpdater.DownloadUpdate(args))
							{
								Utils.Instance.notifica_actualizacion(args.CurrentVersion);
								this.updateStatus = UpdateStatus.NoUpdate;
								// The process exits with code 1 right after a successful download,
								// so isFirstExecution is not reset on this path.
								Environment.Exit(1);
							}
							else
							{
								this.updateStatus = UpdateStatus.UpdateAvailable;
								Utils.Instance.notifica_error("Ha ocurrido un error con la conexión durante la descarga de la actualización.");
							}
						}   
					}
					else if (args.IsUpdateAvailable)
					{
						this.updateStatus = UpdateStatus.UpdateAvailable;
						Utils.Instance.notifica_error("Esta actualización debe realizarse desde la interfaz (Admin Rights).");
					}

					Config.Instance.isFirstExecution = false;
				}
				else
				{
					// A WebException maps to NetworkProblem; any other error maps to UnknownError
					// and reports its message.
					if (args.Error is WebException)
					{
						Utils.Instance.logError("Ha ocurrido un problema al conectar con el servidor FTP para la actualización");
						Utils.Instance.notifica_error("Ha ocurrido un problema al conectar con el servidor FTP para la actualización");
						this.updateStatus = UpdateStatus.NetworkProblem;
					}
					else
					{
						Utils.Instance.logError(args.Error.Message);
						Utils.Instance.notifica_error(args.Error.Message);
						this.updateStatus = UpdateStatus.UnknownError;
					}
				}
			}
			catch (Exception ex)
			{
				Utils.Instance.logError("No se ha podido realizar la actualización de Victoria");
				Utils.Instance.logError(ex.Message);
				Utils.Instance.logError(ex.StackTrace);
				Utils.Instance.notifica_error("No se ha podido realizar la actualización de Victoria\n\n" + ex.Message + "\n\n" + ex.StackTrace);
				this.updateStatus = UpdateStatus.UnknownError;
			}
			finally
			{
				// Runs on every path, so a manual request never carries over to the next check.
				this.manualUpdate = false;
			}
		}

		public void checkUpdate()
		{
			try {
				// When update checks are disabled in Config, nothing starts and updateStatus keeps
				// its previous value.
				if (Config.Instance.getCheckForUpdates())
				{
					if (Environment.Is64BitProcess)
					{
						if (this.isProduction)
						{
							AutoUpdater.Start(this.PRODUCTION_URL_X64, new NetworkCredential(this.PRODUCTION_USER, this.PRODUCTION_PASS));
						}
						else
						{
							AutoUpdater.Start(this.DEVELOP_URL_X64, new NetworkCredential(this.DEVELOP_USER, this.DEVELOP_PASS));
						}
					}
					else
					{
						if (this.isProduction)
						{
							AutoUpdater.Start(this.PRODUCTION_URL_X86, new NetworkCredential(this.PRODUCTION_USER, this.PRODUCTION_PASS));
						}
						else
						{
							AutoUpdater.Start(this.DEVELOP_URL_X86, new NetworkCredential(this.DEVELOP_USER, this.DEVELOP_PASS));
						}
					}
				}
			} catch (Exception ex)
			{
				Utils.Instance.logError("No se ha podido realizar la actualización de Victoria");
				Utils.Instance.logError(ex.Message);
				Utils.Instance.logError(ex.StackTrace);
				Utils.Instance.notifica_error("No se ha podido realizar la actualización de Victoria\n\n" + ex.Message + "\n\n" + ex.StackTrace);
				this.updateStatus = UpdateStatus.UnknownError;
				this.manualUpdate = false;
			}
		}
	}
}
