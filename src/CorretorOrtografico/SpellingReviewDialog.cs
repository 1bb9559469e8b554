/*
 * Modal dialog that walks an editor's text and stops at each word the checker flags, showing it
 * with up to 75 characters of context on each side and the checker's suggestions. A 25 ms timer
 * checks up to 30 words per tick and is stopped while a word is shown. Words come lazily from a
 * snapshot of the text held in source, starting at offset resume. Any action that moves on sets
 * resume and restarts the scan, and a change in the editor's text makes the scan restart from
 * resume on a new snapshot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CorretorOrtografico
{
    public sealed class SpellingReviewDialog : Form
    {
        private readonly SpellCheckOptions owner;
        private readonly SpellChecker checker;
        private readonly TextBoxBase editor;
        /// <summary>
        /// Pending words at or after resume in the snapshot; found is the word on display, null
        /// while scanning.
        /// </summary>
        private IEnumerator<SpellingWord> words;
        private string source;
        /// <summary>
        /// Offset where the next scan begins; it starts at 0, so the first scan covers the whole
        /// text.
        /// </summary>
        private int resume;
        private SpellingWord found;
        private readonly TextBox word = new TextBox { ReadOnly = true, AccessibleName = "Palavra encontrada" };
        private readonly TextBox context = new TextBox { ReadOnly = true, Multiline = true, AccessibleName = "Contexto da palavra", Height = 75 };
        private readonly ComboBox replacement = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, AccessibleName = "Correção ou sugestão" };
        private readonly Button replace = new Button { Text = "&Substituir", AutoSize = true };
        private readonly Label status = new Label { AutoSize = true, AccessibleName = "Andamento da revisão" };
        private readonly Timer scan = new Timer { Interval = 25 };

        /// <summary>
        /// Builds two columns of labelled fields above a button row; Replace is the accept button
        /// and Close cancels. The first scan starts when the form is shown.
        /// </summary>
        public SpellingReviewDialog(SpellCheckOptions controller, SpellChecker speller, TextBoxBase box)
        {
            owner = controller ?? new SpellCheckOptions();
            checker = speller;
            editor = box;
            Text = "Corretor ortográfico";
            Font = new Font("Segoe UI", 10);
            ClientSize = new Size(700, 330);
            MinimumSize = Size;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var labels = new[] { "Palavra:", "Contexto:", "&Correção:" };
            Control[] controls = { word, context, replacement };
            for (int i = 0; i < controls.Length; i++)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.Controls.Add(new Label { Text = labels[i], AutoSize = true, Margin = new Padding(3, 8, 3, 8) }, 0, i);
                controls[i].Dock = DockStyle.Fill; controls[i].Margin = new Padding(3, 6, 3, 6); controls[i].TabIndex = i; layout.Controls.Add(controls[i], 1, i);
            }
            layout.Controls.Add(status, 0, 3); layout.SetColumnSpan(status, 2);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 80, Padding = new Padding(12), AutoScroll = true };
            var skip = new Button { Text = "&Pular", AutoSize = true };
            var ignore = new Button { Text = "&Ignorar nesta sessão", AutoSize = true };
            var add = new Button { Text = "&Adicionar ao dicionário", AutoSize = true };
            var close = new Button { Text = "&Fechar", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.AddRange(new Control[] { replace, skip, ignore, add, close });
            Controls.Add(layout); Controls.Add(buttons); AcceptButton = replace; CancelButton = close;
            replace.Click += (a, b) =>
            {
                if (!checker.Enabled) { Finish("Revisão ortográfica desativada."); return; }
                // If TryReplace refuses and the editor text differs from the snapshot, the text
                // has changed, so the scan restarts; otherwise the typed correction itself was
                // rejected and focus goes back to it.
                if (!SpellingText.TryReplace(editor, found, replacement.Text))
                {
                    if (source != editor.Text) BeginScan("O texto mudou. Conferindo novamente.", true);
                    else { owner.Notify("Digite uma correção válida para esta palavra.", true); replacement.Focus(); }
                    return;
                }
                // Resumes after the inserted text, so the replacement is not checked again:
                // replacing a word at 10 with a 3-letter correction resumes at 13.
                resume = found.Start + replacement.Text.Length; BeginScan("Verificando a próxima palavra.", true);
            };
            skip.Click += (a, b) => Advance();
            // Ignoring before advancing means later occurrences are no longer flagged, since
            // IsMisspelled consults the session list.
            ignore.Click += (a, b) => { if (found != null) checker.Ignore(found.Value); Advance(); };
            // Advances only when the word was saved; on failure the same word stays on display.
            add.Click += (a, b) => { if (found != null && checker.AddWord(found.Value)) Advance(); };
            scan.Tick += FindNext;
            // The timer and the enumerator are released when the form closes.
            FormClosed += (a, b) => { scan.Dispose(); if (words != null) words.Dispose(); };
            Shown += (a, b) => BeginScan("Verificando a ortografia.", true);
        }

        /// <summary>
        /// Moves resume past the current word; with no word on display it rescans from the current
        /// resume.
        /// </summary>
        private void Advance() { if (found != null) resume = found.Start + found.Length; BeginScan("Verificando a próxima palavra.", true); }

        /// <summary>
        /// With reset true, or when the editor text differs from the snapshot, the enumerator is
        /// rebuilt from a new snapshot. The display is cleared and Replace disabled until FindNext
        /// finds a word.
        /// </summary>
        private void BeginScan(string message, bool reset)
        {
            if (reset || source != editor.Text)
            {
                if (words != null) words.Dispose(); source = editor.Text;
                var terms = SpellingText.AllWords(source);
                words = terms.Where(value => value.Start >= resume).GetEnumerator();
            }
            found = null; replace.Enabled = false; word.Clear(); context.Clear(); replacement.Items.Clear(); replacement.Text = "";
            status.Text = message; owner.Notify(message, false); scan.Start();
        }

        /// <summary>
        /// Each tick first ends the review if the editor is gone or checking was disabled, and
        /// restarts if the text changed. It then checks up to 30 words and finishes when none are
        /// left.
        /// </summary>
        private void FindNext(object sender, EventArgs e)
        {
            if (editor.IsDisposed || !checker.Enabled) { Finish("Revisão interna interrompida. Revisão ortográfica desativada."); return; }
            if (source != editor.Text) { BeginScan("O texto mudou. Conferindo novamente.", true); return; }
            for (int i = 0; i < 30; i++)
            {
                if (!words.MoveNext()) { Finish("Revisão concluída. Não há outras palavras apontadas pelo corretor."); return; }
                var value = words.Current;
                if (!checker.IsMisspelled(value.Value)) continue;
                found = value; scan.Stop(); word.Text = value.Value;
                // The context window is clamped to the text: a 5-letter word at 40 in 100
                // characters gives begin max(0, -35) = 0 and end min(100, 120) = 100.
                int begin = Math.Max(0, value.Start - 75), end = Math.Min(source.Length, value.Start + value.Length + 75);
                context.Text = source.Substring(begin, end - begin);
                replacement.Items.AddRange(checker.Suggestions(value.Value));
                // Preselects the first suggestion, or the word itself when there are none, for the
                // user to edit.
                replacement.Text = replacement.Items.Count > 0 ? Convert.ToString(replacement.Items[0]) : value.Value; replace.Enabled = true;
                // Selects the word in the editor so it is visible there as well.
                editor.Select(value.Start, value.Length); status.Text = "Escolha uma sugestão ou digite a correção. Pular mantém a palavra.";
                replacement.Focus(); owner.Notify("Palavra encontrada: " + value.Value + ". " + status.Text, false);
                return;
            }
        }

        /// <summary>
        /// Stops scanning, reports the message as important and closes with OK.
        /// </summary>
        private void Finish(string message) { scan.Stop(); owner.Notify(message, true); DialogResult = DialogResult.OK; Close(); }
    }
}
