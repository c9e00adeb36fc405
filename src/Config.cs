/*
 * Holds the program's settings as one shared instance that is built the first time Instance is
 * read. The constructor first fixes the mail host, recipient, sender list and mail password. It
 * then loads the rest from config.txt beside the executable or, when that file is absent, from the
 * local-machine registry, and writes the file at once so later starts read it instead. The file is
 * seven lines in a fixed order: createConfigFile writes them and loadFromFile reads them back, so
 * the two must change together. Setters change only memory, and callers persist them with
 * editConfigFile.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace Victoria
{
    public sealed class Config
    {
        private Software software;
        public bool isFirstExecution { get; set; }
        /// <summary>
        /// Eager static initialization: the private constructor runs once, with its file or
        /// registry I/O and its possible process exit, when the type is first initialized and not
        /// on each read of Instance.
        /// </summary>
        private static readonly Config _instance = new Config();
        public static Config Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// The file lives in the executable's base directory and is read, deleted and rewritten
        /// only at this path.
        /// </summary>
        private readonly string configPath = AppDomain.CurrentDomain.BaseDirectory + "config.txt";
        /// <summary>
        /// Event times in insertion order. setHorasEventos and setHoraEvento append to this list,
        /// and getHorasEvento hands out this same list, so a caller's edits change the
        /// configuration directly.
        /// </summary>
        private List<HoraEvento> horasEvento = new List<HoraEvento>();
        private string serverIP;
        private string servidor;
        private string servidorUser;
        private string servidorPW;
        /// <summary>
        /// Candidate sender accounts; getMail_de indexes this list at random, so it must keep at
        /// least one entry.
        /// </summary>
        private List<string> mail_de;
        private string mail_para;
        private string cliente;
        private string pass;
        /// <summary>
        /// Kept as an int because it round-trips through a text line and a registry value; only 1
        /// reads as enabled in getCheckForUpdates.
        /// </summary>
        private int checkForUpdates;

        private Config()
        {
            mail_para = "victoria@tellalia.example";

            servidor = "smtp.tellalia.example";

            mail_de = new List<String>();
            mail_de.Clear();
            mail_de.Add("victoria1@tellalia.example");
            mail_de.Add("victoria2@tellalia.example");
            mail_de.Add("victoria3@tellalia.example");
            mail_de.Add("victoria4@tellalia.example");
            mail_de.Add("victoria5@tellalia.example");


            pass = "<SMTP_PASSWORD>";

            //Comprobamos si existe el configPath
            if (File.Exists(configPath))
            {
                //Cargamos los datos del fichero en el config
                loadFromFile();
                isFirstExecution = false;
            }
            else
            {
                //Cargamos los datos del registro en el config
                loadFromRegistry();
                //Creamos el fichero donde guardaremos los datos del config
                createConfigFile();
                // Set after createConfigFile, so a first execution means the values came from the
                // registry and were just written to config.txt.
                isFirstExecution = true;
            }
        }

        /// <summary>
        /// Persists the in-memory values by deleting and recreating config.txt. File.Delete does
        /// nothing when the file is missing, so this also works after the file has been removed.
        /// </summary>
        public void editConfigFile()
        {
            deleteConfigFile();
            createConfigFile();
        }

        private void deleteConfigFile()
        {
            //Borramos el fichero en el directorio del ejecutable
            File.Delete(configPath);
        }

        /// <summary>
        /// Writes exactly seven lines in the order loadFromFile reads them: server IP, client,
        /// comma-joined event times, software as an integer, user, password, then 1 or 0 for
        /// updates. The StreamWriter overwrites any existing file.
        /// </summary>
        private void createConfigFile()
        {
            using (StreamWriter sw = new StreamWriter(configPath))
            {
                sw.WriteLine(getServerIP());
                sw.WriteLine(getCliente());
                sw.WriteLine(getHorasEventosString());
                // Cast to int so the line parses back through Convert.ToInt32 and
                // getSoftwareByIndex in loadFromFile.
                sw.WriteLine((int)getSoftware());
                sw.WriteLine(getServidorUser());
                sw.WriteLine(getServidorPW());
                sw.WriteLine(getCheckForUpdates() == true ? 1 : 0);
            }
        }

        /// <summary>
        /// Reads the lines by position, so their order must match createConfigFile. For the two
        /// numeric lines, Convert.ToInt32 turns a missing (null) line into 0, so an absent last
        /// line reads as updates disabled.
        /// </summary>
        private void loadFromFile()
        {
            using (StreamReader sr = new StreamReader(configPath))
            {
                serverIP = sr.ReadLine();
                cliente = sr.ReadLine();
                setHorasEventos(sr.ReadLine());
                software = Utils.Instance.getSoftwareByIndex(Convert.ToInt32(sr.ReadLine()));
                servidorUser = sr.ReadLine();
                servidorPW = sr.ReadLine();
                checkForUpdates = Convert.ToInt32(sr.ReadLine());
            }
        }

        /// <summary>
        /// Formats each time as HH:mm and joins them with commas. For example, 13:00 and 19:00
        /// become "13:00,19:00", and an empty list gives an empty line.
        /// </summary>
        private string getHorasEventosString()
        {
            string horasEventosString = "";
            List<string> horasEventoArray  = new List<string>();

            foreach (HoraEvento horaEvento in horasEvento)
            {
                horasEventoArray.Add(horaEvento.getHoraEventoString());
            }

            horasEventosString = string.Join(",", horasEventoArray);

            return horasEventosString;
        }

        /// <summary>
        /// Parses a comma list of H:M entries and appends each one to horasEvento without clearing
        /// the list first. Only exactly empty entries are skipped, a missing minute part means 0,
        /// and parts are trimmed, so " 9 ,13:30" adds 09:00 and 13:30. A non-numeric part, or a
        /// blank one such as " ", makes Convert.ToInt32 throw FormatException.
        /// </summary>
        private void setHorasEventos(string horas)
        {
            string[] arrayHoras = horas.Split(",");

            int hora = 0;
            int minutos = 0;

            foreach (string horasString in arrayHoras)
            {
                // Reset for each entry so that a minute value never carries over into a later
                // entry that has none.
                hora = 0;
                minutos = 0;

                if (horasString != "")
                {
                    string[] horasString2 = horasString.Split(":");
                    if (horasString2[0] != null)
                    {
                        hora = Convert.ToInt32(horasString2[0].ToString().Trim());
                        if (horasString2.Length > 1 && horasString2[1] != null)
                        {
                            minutos = Convert.ToInt32(horasString2[1].ToString().Trim());
                        }
                        horasEvento.Add(new HoraEvento(hora, minutos));
                    }
                }
            }
        }

        /// <summary>
        /// Opens the key read-only, first under the WOW6432Node view and then under the native
        /// path. IP and farmacia are required: if either value or the key itself is missing, the
        /// process ends with exit code 1 before createConfigFile can run. Every other value falls
        /// back to a default.
        /// </summary>
        private void loadFromRegistry()
        {
            RegistryKey reg = Registry.LocalMachine.OpenSubKey("Software\\WOW6432Node\\Tellalia", RegistryKeyPermissionCheck.ReadSubTree);
            if (reg == null)
            {
                reg = Registry.LocalMachine.OpenSubKey("Software\\Tellalia", RegistryKeyPermissionCheck.ReadSubTree);
            }

            if (reg != null)
            {
                //IP del servidor donde está el Gestion, requerido
                if (reg.GetValue("IP") != null)
                {
                    serverIP = reg.GetValue("IP").ToString();
                }
                else
                {
                    Environment.Exit(1);
                }

                //Nombre de la farmacia, requerido
                if (reg.GetValue("farmacia") != null)
                {
                    cliente = reg.GetValue("farmacia").ToString();
                }
                else
                {
                    Environment.Exit(1);
                }

                //Horas evento victoria, si no está lo pongo por defecto 13:00 y 19:00
                if (reg.GetValue("horas") != null)
                {
                    // Same comma-separated H:M format as the third line of config.txt, parsed by
                    // the same method.
                    setHorasEventos(reg.GetValue("horas").ToString());
                }
                else
                {
                    horasEvento.Add(new HoraEvento(13, 0));
                    horasEvento.Add(new HoraEvento(19, 0));
                }

                //Software, si no es el farmatic se cambian los datos de acceso
                if (reg.GetValue("software") != null)
                {
                    // Convert.ToInt32 accepts a numeric DWORD or a numeric string, but a
                    // non-numeric string throws. Numbers outside 0 to 3 get the same enum value as
                    // 0.
                    switch(Convert.ToInt32(reg.GetValue("software")))
                    {
                        case 0:
                            software = Software.Farmatic;
                            break;
                        case 1:
                            software = Software.Nixfarma;
                            break;
                        case 2:
                            software = Software.Farmanager;
                            break;
                        case 3:
                            software = Software.Unycop;
                            break;
                        default:
                            software = Software.Farmatic;
                            break;
                    }
                }
                else
                {
                    software = Software.Farmatic;
                }

                //Usuario del servidor SQL
                if (reg.GetValue("usuario") != null)
                {
                    servidorUser = reg.GetValue("usuario").ToString();
                }
                else
                {
                    // The default user depends on the software chosen above, so the software block
                    // must run before this one; the password defaults below rely on the same
                    // order.
                    switch (software) {
                        case Software.Farmatic:
                            servidorUser = "sa";
                            break;
                        case Software.Nixfarma:
                            servidorUser = "CONSU";
                            break;
                        case Software.Farmanager:
                            servidorUser = "administrador";
                            break;
                        case Software.Unycop:
                            servidorUser = "";
                            break;
                        default:
                            servidorUser = "sa";
                            break;
                    }
                }

                //Password del servidor SQL
                if (reg.GetValue("password") != null)
                {
                    servidorPW = reg.GetValue("password").ToString();
                }
                else
                {
                    switch (software)
                    {
                        case Software.Farmatic:
                            servidorPW = "<FARMATIC_DB_PASSWORD>";
                            break;
                        case Software.Nixfarma:
                            servidorPW = "<NIXFARMA_DB_PASSWORD>";
                            break;
                        case Software.Farmanager:
                            servidorPW = "<FARMANAGER_DB_PASSWORD>";
                            break;
                        case Software.Unycop:
                            servidorPW = "<UNYCOP_DB_PASSWORD>";
                            break;
                        default:
                            servidorPW = "<FARMATIC_DB_PASSWORD>";
                            break;
                    }
                }

                //¿Habilitar el autoactualizador?
                if (reg.GetValue("checkForUpdates") != null)
                {
                    // Any number is stored as read; only 1 later counts as enabled.
                    checkForUpdates = Convert.ToInt32(reg.GetValue("checkForUpdates"));
                }
                else
                {
                    checkForUpdates = 1;
                }

                // Closed only on this path; the exit paths end the process instead.
                reg.Close();
            }
            else
            {
                //Si no existe ese registro, cerramos la aplicación
                Environment.Exit(1);
            }
        }

        public void setServerIP(string serverIP)
        {
            this.serverIP = serverIP;
        }

        public string getServerIP()
        {
            return serverIP;
        }

        public string getServidor()
        {
            return servidor;
        }

        /// <summary>
        /// Picks a sender uniformly at random. Next excludes its upper bound, so with five entries
        /// the index runs from 0 to 4. Each call can return a different address.
        /// </summary>
        public string getMail_de()
        {
            Random random = new Random();
            int index = random.Next(0,mail_de.Count);
            return mail_de[index];
        }

        public string getMail_para()
        {
            return mail_para;
        }       

        public string getCliente()
        {
            return cliente;
        }    
        
        public string getPass()
        {
            return pass;
        }

        public void setServidorUser(string servidorUser)
        {
            this.servidorUser = servidorUser;
        }

        public string getServidorUser()
        {
            return servidorUser;
        }

        public void setServidorPW(string servidorPW)
        {
            this.servidorPW = servidorPW;
        }

        public string getServidorPW()
        {
            return servidorPW;
        }

        /// <summary>
        /// Replaces the entry at index, or appends when index is past the end. For example, with
        /// two times, index 1 replaces the second and index 5 appends a third entry, not one at
        /// position 5. A negative index reaches the list indexer, which throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void setHoraEvento(int index, HoraEvento horaEvento)
        {
            if (index > horasEvento.Count-1)
            {
                horasEvento.Add(horaEvento);
            }
            else
            {
                horasEvento[index] = horaEvento;
            }
        }

        /// <summary>
        /// Returns the live list rather than a copy, so changes made by the caller show up in the
        /// next createConfigFile.
        /// </summary>
        public List<HoraEvento> getHorasEvento()
        {
            return horasEvento;
        }

        public void setSoftware(Software software)
        {
            this.software = software;
        }

        public Software getSoftware()
        {
            return software;
        }

        /// <summary>
        /// Only a stored 1 gives true; 0, 2 or any other number gives false.
        /// </summary>
        public bool getCheckForUpdates()
        {
            if (checkForUpdates == 1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
