/*
 * Connects text boxes to a spelling backend. Attach hooks each eligible box's key, mouse and menu
 * events, and every context-menu opening rebuilds a spelling submenu for the word under the click
 * or the caret. Word checks go through a session ignore list and a saved local dictionary before
 * the backend is asked, and user-facing outcomes are reported through the options' Notification
 * event. Each Binding records what was installed, so Detach, run on the box's disposal or by
 * Dispose, can undo exactly that. Review opens the modal review dialog, which calls back into
 * IsMisspelled, Suggestions, Ignore and AddWord.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CorretorOrtografico
{
    public sealed class SpellChecker : IDisposable
    {
        /// <summary>
        /// Per-box record of what Attach installed: the menu in use, whether it was created here
        /// and so must be disposed here, the delegates to unsubscribe later, the pending menu
        /// position (-1 when none) and the items Populate inserted.
        /// </summary>
        private sealed class Binding
        {
            public TextBoxBase Box;
            public ContextMenuStrip Menu;
            public bool OwnMenu;
            public KeyPressEventHandler KeyPress;
            public MouseEventHandler Mouse;
            public KeyEventHandler Key;
            public CancelEventHandler Opening;
            public EventHandler Disposed;
            public int Position = -1;
            public readonly List<ToolStripItem> Added = new List<ToolStripItem>();
        }

        private readonly SpellCheckOptions owner;
        private readonly ISpeller backend;
        private readonly string dictionaryPath;
        private readonly List<Binding> bindings = new List<Binding>();
        /// <summary>
        /// Saved words, compared ignoring case; loaded from the file at construction and rewritten
        /// in full by AddWord.
        /// </summary>
        private readonly HashSet<string> localWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Words ignored only for this instance's lifetime; they are never saved.
        /// </summary>
        private readonly HashSet<string> ignored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool disposed;

        /// <summary>
        /// Enabled becomes false once disposed, whatever the options switch says; Available also
        /// needs the backend to be available.
        /// </summary>
        public bool Enabled => !disposed && owner.Enabled;
        public bool Available => Enabled && backend.Available;

        /// <summary>
        /// Uses a dictionary file under the user's local application data folder.
        /// </summary>
        public SpellChecker(SpellCheckOptions controller, ISpeller speller)
            : this(controller, speller, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CorretorOrtografico", "dicionario.txt"))
        {
        }

        /// <summary>
        /// Null options or a null speller fall back to new defaults. The dictionary file is read
        /// only if it is at most 1 MiB, lines that fail ValidWord are dropped, and any read error
        /// is swallowed, so construction does not fail.
        /// </summary>
        public SpellChecker(SpellCheckOptions controller, ISpeller speller, string path)
        {
            owner = controller ?? new SpellCheckOptions();
            backend = speller ?? new WindowsSpeller();
            dictionaryPath = path;
            try
            {
                if (File.Exists(path) && new FileInfo(path).Length <= 1024 * 1024)
                    foreach (var line in File.ReadAllLines(path, System.Text.Encoding.UTF8))
                        if (SpellingText.ValidWord(line)) localWords.Add(line);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A box qualifies only if it is live, editable, not masking a password, not inside the
        /// review dialog, and its lowercased accessible name (or its control name when that is
        /// null) contains none of the listed fragments; an empty name passes.
        /// </summary>
        public static bool Eligible(TextBoxBase box)
        {
            if (box == null || box.IsDisposed || box.ReadOnly || (box is TextBox && (((TextBox)box).UseSystemPasswordChar || ((TextBox)box).PasswordChar != '\0')) || box.FindForm() is SpellingReviewDialog) return false;
            string name = (box.AccessibleName ?? box.Name ?? "").ToLowerInvariant();
            string[] blocked = { "senha", "usuário", "usuario", "endereço", "endereco", "url", "e-mail", "email", "identificador", "slug", "nome da fonte", "fonte css" };
            return !blocked.Any(name.Contains);
        }

        /// <summary>
        /// Local dictionary and session ignores override the backend, which is asked only about
        /// words that pass ValidWord.
        /// </summary>
        public bool IsMisspelled(string word)
        {
            return Available && SpellingText.ValidWord(word) && !localWords.Contains(word) && !ignored.Contains(word) && backend.IsMisspelled(word);
        }

        /// <summary>
        /// Returns an empty array when checking is unavailable.
        /// </summary>
        public string[] Suggestions(string word) { return Available ? backend.Suggestions(word) : new string[0]; }

        /// <summary>
        /// Invalid words or a disabled checker are skipped silently; otherwise the word goes into
        /// the session list and is passed to the backend's Ignore.
        /// </summary>
        public void Ignore(string word)
        {
            if (!Enabled || !SpellingText.ValidWord(word)) return;
            ignored.Add(word); backend.Ignore(word); owner.Notify("Palavra ignorada nesta sessão: " + word + ".", false);
        }

        /// <summary>
        /// A word already present returns true without writing. Otherwise the whole file is
        /// rewritten, sorted case-insensitively by the current culture, one word per CRLF line, as
        /// UTF-8 without BOM. If the write fails, the word is taken back out so memory matches the
        /// file, and false is returned.
        /// </summary>
        public bool AddWord(string word)
        {
            if (!Enabled || !SpellingText.ValidWord(word)) return false;
            if (localWords.Contains(word)) return true;
            localWords.Add(word);
            try
            {
                var data = new System.Text.UTF8Encoding(false).GetBytes(string.Join("\r\n", localWords.OrderBy(v => v, StringComparer.CurrentCultureIgnoreCase).ToArray()) + "\r\n");
                DictionaryStorage.AtomicWrite(dictionaryPath, data);
            }
            catch (Exception)
            {
                localWords.Remove(word); owner.Notify("Não foi possível salvar o dicionário local. O texto continua intacto.", true); return false;
            }
            // The backend is told only after the save has succeeded.
            backend.Ignore(word); owner.Notify("Palavra adicionada ao dicionário local: " + word + ".", false); return true;
        }

        /// <summary>
        /// Does nothing for boxes that are ineligible or already attached.
        /// </summary>
        public void Attach(TextBoxBase box)
        {
            if (!Eligible(box) || bindings.Any(existing => ReferenceEquals(existing.Box, box))) return;
            // The spelling entries go into the ContextMenuStrip, which a legacy ContextMenu would
            // hide (Mono gives every text box one of its own).
            box.ContextMenu = null;
            // An existing ContextMenuStrip is reused and left on the box at detach; otherwise a
            // menu of basic editing commands is built and marked as owned.
            var binding = new Binding { Box = box, Menu = box.ContextMenuStrip };
            if (binding.Menu == null)
            {
                binding.OwnMenu = true; binding.Menu = new ContextMenuStrip();
                binding.Menu.Items.Add("Desfazer", null, (a, b) => box.Undo());
                binding.Menu.Items.Add("Recortar", null, (a, b) => box.Cut());
                binding.Menu.Items.Add("Copiar", null, (a, b) => box.Copy());
                binding.Menu.Items.Add("Colar", null, (a, b) => box.Paste());
                binding.Menu.Items.Add("Excluir seleção", null, (a, b) => box.SelectedText = "");
                binding.Menu.Items.Add("Selecionar tudo", null, (a, b) => box.SelectAll());
                box.ContextMenuStrip = binding.Menu;
            }
            // When a word-ending character is typed with no selection, the word just before the
            // caret is checked and a sound plays if it is misspelled. Apostrophes and hyphens are
            // excluded because they can sit inside a word.
            binding.KeyPress = (sender, e) =>
            {
                if (!Eligible(box) || box.SelectionLength != 0 || !(char.IsWhiteSpace(e.KeyChar) || char.IsPunctuation(e.KeyChar)) || e.KeyChar == '\'' || e.KeyChar == '’' || e.KeyChar == '-') return;
                if (!Available) return;
                var word = SpellingText.WordAt(box.Text, box.SelectionStart, true);
                if (word != null && IsMisspelled(word.Value)) System.Media.SystemSounds.Exclamation.Play();
            };
            // Right-click and the keyboard menu keys (Shift+F10, Apps) record where the menu was
            // requested, so Populate checks the word there rather than at the caret.
            binding.Mouse = (sender, e) => { if (e.Button == MouseButtons.Right) binding.Position = box.GetCharIndexFromPosition(e.Location); };
            binding.Key = (sender, e) => { if (e.KeyData == (Keys.F10 | Keys.Shift) || e.KeyCode == Keys.Apps) binding.Position = box.SelectionStart; };
            binding.Opening = (a, b) => Populate(binding);
            box.KeyPress += binding.KeyPress; box.MouseDown += binding.Mouse; box.KeyDown += binding.Key; binding.Menu.Opening += binding.Opening;
            bindings.Add(binding);
            // The Disposed handler is stored too, so Detach can remove it.
            binding.Disposed = (a, b) => Detach(binding);
            box.Disposed += binding.Disposed;
        }

        /// <summary>
        /// Removes and disposes only the items Populate inserted, leaving the box's own menu items.
        /// </summary>
        private static void Clear(Binding binding)
        {
            foreach (var item in binding.Added) { binding.Menu.Items.Remove(item); item.Dispose(); }
            binding.Added.Clear();
        }

        /// <summary>
        /// Runs on every menu opening. Earlier spelling items are cleared first, and the recorded
        /// position is consumed (reset to -1), so a later opening without a click falls back to the
        /// caret.
        /// </summary>
        private void Populate(Binding binding)
        {
            Clear(binding);
            int position = binding.Position >= 0 ? binding.Position : binding.Box.SelectionStart;
            binding.Position = -1;
            if (!Eligible(binding.Box) || !Available) return;
            var word = SpellingText.WordAt(binding.Box.Text, position, false);
            if (word == null || !IsMisspelled(word.Value)) return;
            // The submenu gets one entry per suggestion, or a disabled placeholder, then the
            // ignore and add commands; it and a separator go in at indices 0 and 1 and are
            // recorded in Added.
            var menu = new ToolStripMenuItem("Ortografia: " + word.Value);
            var values = Suggestions(word.Value);
            foreach (string value in values)
            {
                string replacement = value;
                menu.DropDownItems.Add(replacement, null, (a, b) =>
                {
                    if (!Enabled) return;
                    // TryReplace checks again that the word is still at the captured range; if the
                    // text has changed since the menu opened, nothing is replaced and the user is
                    // told.
                    if (!SpellingText.TryReplace(binding.Box, word, replacement)) owner.Notify("O texto mudou. Confira a palavra e abra as sugestões novamente.", true);
                    binding.Box.Focus();
                });
            }
            if (values.Length == 0) menu.DropDownItems.Add("Nenhuma sugestão").Enabled = false;
            menu.DropDownItems.Add(new ToolStripSeparator());
            menu.DropDownItems.Add("Ignorar nesta sessão", null, (a, b) => { Ignore(word.Value); binding.Box.Focus(); });
            menu.DropDownItems.Add("Adicionar ao dicionário local", null, (a, b) => { AddWord(word.Value); binding.Box.Focus(); });
            binding.Menu.Items.Insert(0, menu); binding.Added.Add(menu);
            var separator = new ToolStripSeparator();
            binding.Menu.Items.Insert(1, separator); binding.Added.Add(separator);
            owner.Notify("Sugestões ortográficas para " + word.Value + ". Use as setas e abra o submenu Ortografia.", false);
        }

        /// <summary>
        /// Closes any open menu that is showing spelling items and strips those items from every
        /// binding; the bindings and handlers stay, so the next opening repopulates.
        /// </summary>
        public void Suspend()
        {
            foreach (var binding in bindings.ToArray())
            {
                if (binding.Added.Count > 0 && binding.Menu.Visible) binding.Menu.Close();
                Clear(binding);
            }
        }

        /// <summary>
        /// Ineligible boxes are skipped silently; when disabled or when the backend has no
        /// language, the user is informed and no dialog opens. After the modal dialog closes, focus
        /// returns to the box if it still exists.
        /// </summary>
        public void Review(TextBoxBase box)
        {
            if (!Eligible(box)) return;
            if (!Enabled) { owner.Notify("Revisão ortográfica desativada.", true); return; }
            if (!Available) { MessageBox.Show(box.FindForm(), "O corretor interno não encontrou um idioma de revisão no Windows. No Windows 8 ou superior, instale o recurso de digitação/ortografia do português nas configurações de idioma. O corretor do NVDA continua independente deste recurso.", "Corretor ortográfico", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using (var dialog = new SpellingReviewDialog(owner, this, box)) dialog.ShowDialog(box.FindForm());
            if (!box.IsDisposed) box.Focus();
        }

        /// <summary>
        /// A second call returns at once because Remove fails. Every handler Attach added is
        /// unhooked; an owned menu is disposed, and is cleared from the box only if the box still
        /// points at it.
        /// </summary>
        private void Detach(Binding binding)
        {
            if (!bindings.Remove(binding)) return;
            binding.Box.Disposed -= binding.Disposed; binding.Box.KeyPress -= binding.KeyPress; binding.Box.MouseDown -= binding.Mouse;
            binding.Box.KeyDown -= binding.Key; binding.Menu.Opening -= binding.Opening;
            Clear(binding);
            if (binding.OwnMenu)
            {
                if (ReferenceEquals(binding.Box.ContextMenuStrip, binding.Menu)) binding.Box.ContextMenuStrip = null;
                binding.Menu.Dispose();
            }
        }

        /// <summary>
        /// Sets disposed first so Enabled turns false, detaches each box through a copy of the list
        /// because Detach edits it, then disposes the backend.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return; disposed = true;
            foreach (var binding in bindings.ToArray()) Detach(binding);
            backend.Dispose();
        }
    }
}
