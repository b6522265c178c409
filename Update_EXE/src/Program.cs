/*
 * Runs an unattended update of every installation found beside this tool. Main parses the
 * arguments (new version, optional restart flag, optional suffix wsnr), checks the internet
 * connection, and reads the configuration file and every matching settings file from the parent
 * directory. It then builds one X3000UpdateSettings holding one X3000Properties entry per readable
 * settings file. It waits for each entry's day-change flag to clear and then awaits
 * X3000Update.Start. Depending on the result, it applies pending license numbers and then either
 * reboots or releases the lock file, falling back to startall.bew marker files.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using X3000_ControlCenterCommon;
using X3000_ControlCenterData;
using X3000_ControlCenterFunction;
using X3000_Update;

namespace Update_EXE
{
	internal static class Program
	{
		[STAThread]
		private static async Task Main(string[] args)
		{
			try
			{
				// Tries the widest protocol set first; each NotSupportedException drops the newest
				// protocol and retries, ending at TLS 1.0 alone.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
			}
			catch (NotSupportedException)
			{
				try
				{
					ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
				}
				catch (NotSupportedException)
				{
					try
					{
						ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11);
					}
					catch (NotSupportedException)
					{
						ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
					}
				}
			}
			// These defaults stay when arguments are omitted; an empty wsnr gives unsuffixed names
			// such as ControlCenterConfiguration.xml.
			string wsnr = "";
			string newVersion = "";
			bool restartPC = false;
			string sDirCurrent = Directory.GetCurrentDirectory();
			// Configuration, settings and the lock file live one level above the working
			// directory, e.g. C:\CC\Update resolves to C:\CC.
			string sDirControlCenter = Directory.GetParent(sDirCurrent).FullName;
			if (args.Length == 1)
			{
				newVersion = args[0];
			}
			else if (args.Length == 2)
			{
				newVersion = args[0];
				// Convert.ToBoolean accepts "true"/"false" in any case; any other text throws
				// FormatException, which nothing here catches.
				restartPC = Convert.ToBoolean(args[1]);
			}
			else
			{
				if (args.Length != 3)
				{
					// Reached for zero or more than three arguments; the logged values are still
					// the defaults.
					logger.Error("Update wurde abgebrochen, Parameterliste falsch");
					logger.Error("Neue Version: " + newVersion);
					logger.Error("Neustart: " + restartPC.ToString());
					logger.Error("WSNR: " + wsnr);
					return;
				}
				newVersion = args[0];
				restartPC = Convert.ToBoolean(args[1]);
				wsnr = args[2];
			}
			if (!ControlCenter.HasInternetConnection())
			{
				logger.Error("Update wurde abgebrochen, Keine Internetverbindung");
				return;
			}
			ControlCenterConfiguration controlCenterConfiguration = new ControlCenterConfiguration(sDirControlCenter + "\\ControlCenterConfiguration" + wsnr + ".xml");
			controlCenterConfiguration.Read();
			// A nonzero ErrorNumber stops the run here. No mail is sent because no settings, and
			// so no license name, are known yet.
			if (controlCenterConfiguration.ErrorNumber != 0)
			{
				logger.Error("ControlCenterConfiguration" + wsnr + ".xml konnte nicht eingelesen werden | Message: " + controlCenterConfiguration.ErrorMessage);
				logger.Error("Update wurde abgebrochen");
			}
			else
			{
				List<ControlCenterSettings> settingsList = new List<ControlCenterSettings>();
				// The wildcard follows the suffix, so wsnr "2" also matches
				// ControlCenterSettings21.xml, and an empty wsnr matches every settings file.
				foreach (string settingsFile in Directory.GetFiles(sDirControlCenter, "ControlCenterSettings" + wsnr + "*.xml"))
				{
					ControlCenterSettings settings = new ControlCenterSettings(settingsFile);
					settings.Read();
					// An unreadable settings file is skipped, not fatal; the run aborts only if
					// none can be read.
					if (settings.ErrorNumber != 0)
					{
						logger.Error(settingsFile + " konnte nicht eingelesen werden | Message: " + settings.ErrorMessage);
					}
					else
					{
						settingsList.Add(settings);
					}
				}
				if (settingsList.Count == 0)
				{
					logger.Error("Update wurde abgebrochen");
				}
				else
				{
					// IsBetaUpdate is a case-insensitive substring test, so "5.1-Beta2" counts as
					// beta. A non-empty UpdateEmails replaces HaendlerEmail as the recipient.
					X3000UpdateSettings updateSettings = new X3000UpdateSettings
					{
						Backup = true,
						Download = true,
						UpdateZipFileName = string.Empty,
						IsLogLevelDebug = false,
						IsBetaUpdate = (newVersion.ToLower().Contains("beta")),
						NewVersionLong = newVersion,
						PortalSync = settingsList.Any((ControlCenterSettings s) => s.SyncWithPELRIVEXPortal),
						HaendlerEmail = (string.IsNullOrEmpty(controlCenterConfiguration.UpdateEmails) ? controlCenterConfiguration.HaendlerEmail : controlCenterConfiguration.UpdateEmails)
					};
					List<X3000Properties> kassaPropertiesList = new List<X3000Properties>();
					foreach (ControlCenterSettings kasse in settingsList)
					{
						X3000Properties kassaProperties = new X3000Properties
						{
							IsMain = kasse.IsMainDirectory,
							IsWKCSetup = kasse.WKCSetup,
							Kundennummer = kasse.KundenNr,
							Zeilennummer = kasse.ZeilenNr,
							Lizenzname = kasse.Lizenzname,
							ServiceName = kasse.X3000ServiceName,
							Kassenverzeichnis = kasse.Kassenverzeichnis
						};
						try
						{
							// A version that cannot be read becomes a dash placeholder instead of
							// stopping the update.
							kassaProperties.CurrentVersionLong = X3000.GetKassaVersion(kasse.Kassenverzeichnis);
						}
						catch
						{
							kassaProperties.CurrentVersionLong = "---------";
						}
						if (kasse.ModulItems.Any((ModulModel m) => m.ModulTyp == ModulModel.Type.OMMax))
						{
							kassaProperties.HasOMMax = true;
						}
						if (kasse.ModulItems.Any((ModulModel m) => m.ModulTyp == ModulModel.Type.OMSolEmulation))
						{
							kassaProperties.HasOMSolEmulation = true;
						}
						if (kasse.ModulItems.Any((ModulModel m) => m.ModulTyp == ModulModel.Type.MobileKasse))
						{
							kassaProperties.HasMobileKasse = true;
						}
						List<ClientSettings> clients = new List<ClientSettings>();
						foreach (ComboBoxItem_CheckBox_Text client in kasse.MachineItems)
						{
							// The local machine is left out of the client list, compared without
							// regard to case.
							if (client.Name.ToLower() != Environment.MachineName.ToLower())
							{
								clients.Add(new ClientSettings
								{
									Machinename = client.Name,
									IsWKCSetup = client.IsChecked
								});
							}
						}
						kassaProperties.Clients = clients;
						kassaPropertiesList.Add(kassaProperties);
					}
					updateSettings.KassaProperties = kassaPropertiesList;
					foreach (ControlCenterSettings kassa in settingsList)
					{
						try
						{
							using (clsDBIF_ControlCenter dbIfControlCenter = new clsDBIF_ControlCenter(kassa.Kassenverzeichnis))
							{
								// Waits at most 15 one-minute sleeps per entry. If the flag is
								// still set after the last one, the loop ends and the update
								// proceeds anyway.
								if (dbIfControlCenter.ReadTageswechselIsActiveFlag())
								{
									for (int i = 0; i < 15; i++)
									{
										logger.Info("Tagewechsel wird ausgeführt, nächster Versuch in 1min");
										Thread.Sleep(60000);
										if (!dbIfControlCenter.ReadTageswechselIsActiveFlag())
										{
											break;
										}
									}
								}
							}
						}
						catch (Exception ex)
						{
							// Any database error aborts the whole update. Only the failing entry's
							// license name sends a mail, which points at X3000Update.log.
							logger.Error(ex, "Fehler beim Öffnen der Datenbank");
							logger.Error("Update wurde abgebrochen");
							EmailClient emailClient = new EmailClient(kassa.Lizenzname);
							emailClient.SendUpdateFailed(updateSettings.HaendlerEmail, Directory.GetCurrentDirectory() + "\\X3000Update.log");
							return;
						}
					}
					// Starting at FatalError means an exception from Start matches neither branch
					// below, so nothing restarts and the lock stays in place.
					X3000UpdateResult result = X3000UpdateResult.FatalError;
					try
					{
						result = await new X3000Update().Start(updateSettings);
					}
					catch (Exception e)
					{
						logger.Error(e, "Fataler Fehler während des Updates");
						logger.Error("Update wurde abgebrochen");
						foreach (ControlCenterSettings settings in settingsList)
						{
							EmailClient emailClient = new EmailClient(settings.Lizenzname);
							emailClient.SendUpdateFailedFatal(updateSettings.HaendlerEmail, Directory.GetCurrentDirectory() + "\\MELZERX3000_Update.log");
						}
					}
					if (result == X3000UpdateResult.UpdateSuccessful)
					{
						foreach (ControlCenterSettings settings in settingsList)
						{
							// The license file is consumed: its text goes into that entry's
							// database, then the file is deleted. A failed delete is ignored, so
							// the same file is applied again on the next successful run.
							if (File.Exists(settings.Kassenverzeichnis + "\\lizenznummer.txt"))
							{
								try
								{
									string licenseNr = File.ReadAllText(settings.Kassenverzeichnis + "\\lizenznummer.txt");
									using (clsDBIF_ControlCenter ifControlCenter = new clsDBIF_ControlCenter(settings.Kassenverzeichnis))
									{
										ifControlCenter.UpdateLizenznummer(licenseNr);
									}
									try
									{
										File.Delete(settings.Kassenverzeichnis + "\\lizenznummer.txt");
									}
									catch
									{
									}
								}
								catch (Exception e)
								{
									logger.Error(e, "Die neue Lizenz konnte nicht aktiviert werden");
									EmailClient emailClient = new EmailClient(settings.Lizenzname)
									{
										Subject = "Updatelizenz konnte nicht aktiviert werden!"
									};
									emailClient.Send(updateSettings.HaendlerEmail);
								}
							}
						}
						// /r reboots, /t 0 removes the delay and /f forces running programs
						// closed.
						if (restartPC)
						{
							Process.Start("shutdown.exe", "/r /t 0 /f");
						}
						else
						{
							try
							{
								// File.Delete does not throw for a missing file, so the fallback
								// runs only when deletion actually fails, e.g. because the file is
								// locked. In that case every entry gets a startall.bew marker.
								File.Delete(sDirControlCenter + "\\PRSTARTCONTROLCENTERSERVER" + wsnr + ".lock");
							}
							catch
							{
								foreach (ControlCenterSettings settings in settingsList)
								{
									try
									{
										File.WriteAllText(settings.Kassenverzeichnis + "\\startall.bew", "x");
										logger.Info(settings.Kassenverzeichnis + "\\startall.bew wurde erstellt");
									}
									catch (Exception e)
									{
										logger.Error(e, settings.Kassenverzeichnis + "\\startall.bew kontne nicht erstellt werden");
									}
								}
							}
						}
					}
					else if (result == X3000UpdateResult.NoUpdateNeeded)
					{
						// Same ending as a successful update but without the license step. Any
						// other result, including FatalError, ends Main with no restart or lock
						// handling.
						if (restartPC)
						{
							Process.Start("shutdown.exe", "/r /t 0 /f");
						}
						else
						{
							try
							{
								File.Delete(sDirControlCenter + "\\PRSTARTCONTROLCENTERSERVER" + wsnr + ".lock");
							}
							catch
							{
								foreach (ControlCenterSettings settings in settingsList)
								{
									try
									{
										File.WriteAllText(settings.Kassenverzeichnis + "\\startall.bew", "x");
										logger.Info(settings.Kassenverzeichnis + "\\startall.bew wurde erstellt");
									}
									catch (Exception e)
									{
										logger.Error(e, settings.Kassenverzeichnis + "\\startall.bew konnte nicht erstellt werden");
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// One named logger is shared by every step of Main.
		/// </summary>
		private static Logger logger = LogManager.GetLogger("ControlCenterLogger");
	}
}
