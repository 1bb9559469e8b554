using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WeCantSpell.Hunspell;

namespace CorretorOrtografico
{
    /// <summary>
    /// Corretor padrão: o dicionário Hunspell do português do Brasil (pt_BR.dic e pt_BR.aff), procurado
    /// ao lado do programa e depois na pasta do sistema. Sem dicionário, Available fica falso.
    /// </summary>
    public sealed class WindowsSpeller : ISpeller
    {
        private static readonly string[] Folders = { AppDomain.CurrentDomain.BaseDirectory, "/usr/share/hunspell" };
        private readonly WordList words;
        private readonly HashSet<string> ignored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public WindowsSpeller()
        {
            string dic = Folders.Select(f => Path.Combine(f, "pt_BR.dic")).FirstOrDefault(File.Exists);
            try { if (dic != null) words = WordList.CreateFromFiles(dic); }
            catch (Exception) { words = null; }
        }

        public bool Available => words != null;

        public bool IsMisspelled(string word) => Available && !ignored.Contains(word) && !words.Check(word);

        public string[] Suggestions(string word) => Available ? words.Suggest(word).ToArray() : new string[0];

        public void Ignore(string word) { ignored.Add(word); }

        public void Dispose() { }
    }
}
