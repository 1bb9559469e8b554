/*
 * Imports cookies exported from another browser into the WebView2 cookie store. The file's content
 * picks the parser: JSON if it starts with '[' or '{', Netscape cookies.txt if it contains a tab,
 * and CSV with a header row otherwise. Each parser produces CookieLido records, with expiry read
 * as Unix seconds and turned into local time. Importar then filters them, writes each through the
 * cookie manager and counts the ones accepted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace WebAccess
{
    internal static class ImportadorCookies
    {
        /// <summary>
        /// User-facing explanation of how to obtain an export file.
        /// </summary>
        public const string ComoExportar = 
            "Os navegadores não exportam cookies sozinhos e os guardam "
            + "criptografados. Para trazê-los, instale no outro navegador "
            + "uma extensão de cookies, como a Cookie-Editor, e use nela "
            + "Exportar, no formato JSON ou Netscape (cookies.txt). Se "
            + "preferir não importar, basta entrar de novo nos sites no "
            + "WebAccess.";

        /// <summary>Grava os cookies do arquivo no WebView2; devolve quantos entraram.</summary>
        public static int Importar(string arquivo, CoreWebView2CookieManager gerente)
        {
            // A leading byte-order mark is removed so the first-character test below sees '[' or
            // '{'.
            string texto = File.ReadAllText(arquivo, System.Text.Encoding.UTF8).TrimStart('\uFEFF');
            List<CookieLido> cookies;
            string inicio = texto.TrimStart();
            // The JSON test comes first, so a JSON file whose values contain tabs is still read as
            // JSON.
            if (inicio.StartsWith("[") || inicio.StartsWith("{"))
            {
                cookies = LerJson(texto);
            }
            else if (texto.Contains("\t"))
            {
                cookies = LerNetscape(texto);
            }
            else
            {
                cookies = LerCsv(texto);
            }
            // An empty parse throws. A file whose cookies are all skipped below still returns 0
            // without an error.
            if (cookies.Count == 0)
            {
                throw new InvalidDataException(
                    "Nenhum cookie foi encontrado no arquivo. Use o formato "
                    + "JSON, Netscape (cookies.txt) ou CSV.");
            }
            int importados = 0;
            foreach (CookieLido c in cookies)
            {
                if (string.IsNullOrEmpty(c.Nome) || string.IsNullOrEmpty(c.Dominio))
                {
                    continue;
                }
                // Expiry is compared with local time, matching the local time that DeUnix returns.
                if (c.Expira.HasValue && c.Expira.Value < DateTime.Now)
                {
                    continue;
                }
                try
                {
                    // A null value becomes an empty string and an empty path becomes "/".
                    CoreWebView2Cookie cookie = gerente.CreateCookie(
                        c.Nome, c.Valor ?? "", c.Dominio,
                        string.IsNullOrEmpty(c.Caminho) ? "/" : c.Caminho);
                    cookie.IsSecure = c.Seguro;
                    cookie.IsHttpOnly = c.SomenteHttp;
                    if (c.Expira.HasValue)
                    {
                        cookie.Expires = c.Expira.Value;
                    }
                    gerente.AddOrUpdateCookie(cookie);
                    importados++;
                }
                catch (Exception) { }
            }
            return importados;
        }

        /// <summary>
        /// Zero or negative seconds yield null, which means a session cookie. Values too large for
        /// AddSeconds are caught and also yield null.
        /// </summary>
        private static DateTime? DeUnix(double segundos)
        {
            if (segundos <= 0)
            {
                return null;
            }
            try
            {
                DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(segundos);
                return dt.ToLocalTime();
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A Netscape line holds seven tab-separated fields: domain, a flag, path, secure, expiry,
        /// name and value. The flag in c[1] is not used. Lines with fewer than seven fields are
        /// skipped.
        /// </summary>
        private static List<CookieLido> LerNetscape(string texto)
        {
            List<CookieLido> lista = new List<CookieLido>();
            foreach (string linhaBruta in texto.Split('\n'))
            {
                string linha = linhaBruta.TrimEnd('\r');
                // The "#HttpOnly_" prefix is 10 characters long. It marks an HttpOnly cookie and
                // is removed; any other line starting with '#' is a comment.
                bool somenteHttp = linha.StartsWith("#HttpOnly_", StringComparison.Ordinal);
                if (somenteHttp)
                {
                    linha = linha.Substring(10);
                }
                else if (linha.StartsWith("#") || linha.Trim().Length == 0)
                {
                    continue;
                }
                string[] c = linha.Split('\t');
                if (c.Length < 7)
                {
                    continue;
                }
                double exp;
                // A failed parse leaves exp at 0, so the cookie becomes a session cookie.
                double.TryParse(c[4], NumberStyles.Float, CultureInfo.InvariantCulture, out exp);
                lista.Add(new CookieLido
                {
                    Dominio = c[0], Caminho = c[2], Seguro = c[3].Equals("TRUE", StringComparison.OrdinalIgnoreCase),
                    Expira = DeUnix(exp), Nome = c[5], Valor = c[6], SomenteHttp = somenteHttp
                });
            }
            return lista;
        }

        /// <summary>
        /// Accepts a top-level array, or an object with a "cookies" array. Any other shape returns
        /// an empty list, which makes Importar throw. Array items that are not objects are skipped.
        /// </summary>
        private static List<CookieLido> LerJson(string texto)
        {
            List<CookieLido> lista = new List<CookieLido>();
            JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            object raiz = ser.DeserializeObject(texto);
            object[] itens = raiz as object[];
            Dictionary<string, object> pacote = raiz as Dictionary<string, object>;
            if (itens == null && pacote != null && pacote.ContainsKey("cookies"))
            {
                itens = pacote["cookies"] as object[];
            }
            if (itens == null)
            {
                return lista;
            }
            foreach (Dictionary<string, object> d in itens.OfType<Dictionary<string, object>>())
            {
                // Numbers are converted with the invariant culture so that expiry values parse the
                // same way under any locale.
                Func<string, string> txt = k => d.ContainsKey(k) && d[k] != null
                    ? Convert.ToString(d[k], CultureInfo.InvariantCulture) : "";
                // Only real JSON booleans count: the string "true" gives false.
                Func<string, bool> bol = k => d.ContainsKey(k) && d[k] is bool && (bool)d[k];
                double exp = 0;
                double.TryParse(txt("expirationDate").Length > 0 ? txt("expirationDate") : txt("expires"),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out exp);
                lista.Add(new CookieLido
                {
                    Nome = txt("name"), Valor = txt("value"), Dominio = txt("domain"),
                    Caminho = txt("path").Length > 0 ? txt("path") : "/",
                    Seguro = bol("secure"), SomenteHttp = bol("httpOnly"),
                    Expira = bol("session") ? null : DeUnix(exp)
                });
            }
            return lista;
        }

        /// <summary>
        /// Needs a header row plus at least one data row. Columns are found by their lowercased,
        /// unquoted header names, and a missing column reads as "".
        /// </summary>
        private static List<CookieLido> LerCsv(string texto)
        {
            List<CookieLido> lista = new List<CookieLido>();
            string[] linhas = texto.Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0).ToArray();
            if (linhas.Length < 2)
            {
                return lista;
            }
            // ';' is chosen when the header has more semicolons than commas. Example:
            // "name;value;domain" has 2 semicolons and 0 commas.
            char sep = linhas[0].Count(x => x == ';') > linhas[0].Count(x => x == ',') ? ';' : ',';
            List<string> cab = linhas[0].Split(sep).Select(x => x.Trim().Trim('"').ToLowerInvariant()).ToList();
            Func<string[], string, string> pega = (l, nome) =>
            {
                int i = cab.IndexOf(nome);
                return i >= 0 && i < l.Length ? l[i].Trim().Trim('"') : "";
            };
            foreach (string linha in linhas.Skip(1))
            {
                string[] c = linha.Split(sep);
                double exp;
                double.TryParse(pega(c, "expirationdate").Length > 0 ? pega(c, "expirationdate") : pega(c, "expires"),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out exp);
                lista.Add(new CookieLido
                {
                    Nome = pega(c, "name"), Valor = pega(c, "value"), Dominio = pega(c, "domain"),
                    Caminho = pega(c, "path").Length > 0 ? pega(c, "path") : "/",
                    Seguro = pega(c, "secure").Equals("true", StringComparison.OrdinalIgnoreCase),
                    SomenteHttp = pega(c, "httponly").Equals("true", StringComparison.OrdinalIgnoreCase),
                    Expira = DeUnix(exp)
                });
            }
            return lista;
        }

        /// <summary>
        /// Intermediate record shared by the three parsers. A null Expira marks a session cookie.
        /// </summary>
        private sealed class CookieLido
        {
            public string Nome;
            public string Valor;
            public string Dominio;
            public string Caminho = "/";
            public bool Seguro;
            public bool SomenteHttp;
            public DateTime? Expira;
        }
    }
}
