using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace SondeBT.Tests
{
    /// <summary>
    /// Lance BLEconnect comme l'application hôte : ses arguments, BLE_DEVICES sur un fichier
    /// d'appareils, les commandes sur l'entrée standard qui reste ouverte ; lit les trames et
    /// les lignes de log (sortie standard) et les "ble write" du stand-in (erreur standard).
    /// </summary>
    sealed class Pont : IDisposable
    {
        public const int Delai = 30000;
        readonly Process process;
        readonly List<string> lignes = new List<string>();

        public Pont(string appareils, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BLEconnect.dll"));
            args.ToList().ForEach(info.ArgumentList.Add);
            info.Environment.Remove("BLE_DEVICES");
            if (appareils != null)
            {
                info.Environment["BLE_DEVICES"] = Fichier(appareils);
            }
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) => Ajouter(e.Data);
            process.ErrorDataReceived += (s, e) => Ajouter(e.Data);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>
        /// stubs/devices.txt réduit aux appareils dont la ligne device contient l'un des noms.
        /// </summary>
        public static string Appareils(params string[] noms)
        {
            string dossier = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dossier, "stubs", "devices.txt")))
            {
                dossier = Path.GetDirectoryName(dossier);
            }
            string[] blocs = File.ReadAllText(Path.Combine(dossier, "stubs", "devices.txt")).Split("\ndevice ");
            return string.Join("\ndevice ", blocs.Where((b, i) => i == 0 || noms.Any(n => b.Split('\n')[0].Contains(n))));
        }

        public static string Fichier(string texte)
        {
            string chemin = Path.GetTempFileName();
            File.WriteAllText(chemin, texte);
            return chemin;
        }

        void Ajouter(string ligne)
        {
            if (ligne != null)
            {
                lock (lignes) lignes.Add(ligne);
            }
        }

        public List<string> Lignes
        {
            get { lock (lignes) return lignes.ToList(); }
        }

        public int Compter(string texte) => Lignes.Count(l => l.Contains(texte));

        /// <summary>
        /// Attend qu'une ligne contienne le texte autant de fois que demandé.
        /// </summary>
        public void Attendre(string texte, int fois = 1)
        {
            Stopwatch chrono = Stopwatch.StartNew();
            while (Compter(texte) < fois)
            {
                if (chrono.ElapsedMilliseconds > Delai)
                {
                    throw new TimeoutException("pas de \"" + texte + "\" dans :\n" + string.Join("\n", Lignes));
                }
                Thread.Sleep(20);
            }
        }

        public void Envoyer(string commande) => process.StandardInput.WriteLine(commande);

        public void Fermer() => process.StandardInput.Close();

        /// <summary>
        /// Le code de sortie une fois le processus fini de lui-même, sinon null.
        /// </summary>
        public int? Sortie()
        {
            if (!process.WaitForExit(Delai))
            {
                return null;
            }
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.Dispose();
        }
    }
}
