/*
 * Reads the start page and downloads folder from another browser's profile without changing it.
 * When perfil.Firefox is set, prefs.js is scanned with a regex. Otherwise the JSON file
 * "Preferences" is parsed. Read errors are swallowed and keep whatever was found so far. Results
 * are then checked: the folder must exist and the page must use http or https, otherwise each
 * becomes null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace WebAccess
{
    /// <summary>
    /// Lê a página inicial e a pasta de downloads do navegador escolhido (leitura
    /// simples de seus próprios arquivos de configuração, sem alterar nada).
    /// </summary>
    internal static class PreferenciasNavegador
    {
        /// <summary>
        /// Either field may be null when it was not found or failed the checks in Ler.
        /// </summary>
        public sealed class Preferencias
        {
            public string PaginaInicial;
            public string PastaDownloads;
        }

        public static Preferencias Ler(PerfilNavegador perfil)
        {
            Preferencias p = new Preferencias();
            try
            {
                if (perfil.Firefox)
                {
                    string f = Path.Combine(perfil.Pasta, "prefs.js");
                    if (!File.Exists(f))
                    {
                        return p;
                    }
                    string prefs = File.ReadAllText(f, Encoding.UTF8);
                    p.PastaDownloads = Valor(prefs, "browser.download.dir");
                    string pagina = Valor(prefs, "browser.startup.homepage");
                    if (!string.IsNullOrEmpty(pagina))
                    {
                        // The start page setting can hold several pages separated by '|'; only the
                        // first is kept.
                        p.PaginaInicial = pagina.Split('|')[0];
                    }
                }
                else
                {
                    string f = Path.Combine(perfil.Pasta, "Preferences");
                    if (!File.Exists(f))
                    {
                        return p;
                    }
                    JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    object raiz = ser.DeserializeObject(File.ReadAllText(f, Encoding.UTF8));
                    Dictionary<string, object> d = raiz as Dictionary<string, object>;
                    if (d == null)
                    {
                        return p;
                    }
                    Dictionary<string, object> download = d.ContainsKey("download") ? d["download"] as Dictionary<string, object> : null;
                    if (download != null && download.ContainsKey("default_directory"))
                    {
                        p.PastaDownloads = Convert.ToString(download["default_directory"]);
                    }
                    // The homepage is used unless homepage_is_newtabpage is the boolean true.
                    if (!(d.ContainsKey("homepage_is_newtabpage") && d["homepage_is_newtabpage"] is bool && (bool)d["homepage_is_newtabpage"]) && d.ContainsKey("homepage"))
                    {
                        p.PaginaInicial = Convert.ToString(d["homepage"]);
                    }
                    Dictionary<string, object> sessao = d.ContainsKey("session") ? d["session"] as Dictionary<string, object> : null;
                    object[] aberto = sessao != null && sessao.ContainsKey("startup_urls") ? sessao["startup_urls"] as object[] : null;
                    // When no homepage was taken, the first entry of session.startup_urls is used
                    // instead.
                    if (string.IsNullOrEmpty(p.PaginaInicial) && aberto != null && aberto.Length > 0)
                    {
                        p.PaginaInicial = Convert.ToString(aberto[0]);
                    }
                }
            }
            catch (Exception) { }
            if (!string.IsNullOrEmpty(p.PastaDownloads) && !Directory.Exists(p.PastaDownloads))
            {
                p.PastaDownloads = null;
            }
            // Non-web addresses are rejected. For example, "about:home" or a file path becomes
            // null.
            if (!string.IsNullOrEmpty(p.PaginaInicial) && !Regex.IsMatch(p.PaginaInicial, @"^https?://", RegexOptions.IgnoreCase))
            {
                p.PaginaInicial = null;
            }
            return p;
        }

        /// <summary>
        /// Finds the first user_pref("name", "value") line for the name, allowing escaped
        /// characters inside the quotes. It returns the value with \\ and \" unescaped, or null if
        /// the line is absent.
        /// </summary>
        private static string Valor(string prefs, string nome)
        {
            Match m = Regex.Match(prefs, "user_pref\\(\"" + Regex.Escape(nome) + "\",\\s*\"((?:[^\"\\\\]|\\\\.)*)\"\\)");
            return m.Success ? m.Groups[1].Value.Replace("\\\\", "\\").Replace("\\\"", "\"") : null;
        }
    }
}
