/*
 * Text helpers shared by the checker and the review dialog. Mask returns a copy of the text of the
 * same length in which tags, comments, entities, the contents of listed raw elements, URLs and
 * e-mail addresses are blanked to spaces, with line breaks kept, so offsets in the masked copy
 * match the original. WordAt and AllWords find words in the masked copy but return the original
 * characters at those offsets. TryReplace changes a box only after confirming the word is still
 * exactly where it was found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CorretorOrtografico
{
    /// <summary>
    /// A word's offset and length in the original text, plus the text at that range.
    /// </summary>
    public sealed class SpellingWord
    {
        public int Start;
        public int Length;
        public string Value;
    }

    public static class SpellingText
    {
        /// <summary>
        /// Runs of letters and marks, optionally joined by single apostrophes or hyphens, so a
        /// hyphenated compound is one match.
        /// </summary>
        private static readonly Regex Words = new Regex(@"[\p{L}\p{M}]+(?:['’\-][\p{L}\p{M}]+)*");
        private static readonly Regex Addresses = new Regex(@"(?:[a-zA-Z][a-zA-Z0-9+.-]*://|www\.|mailto:)[^\s<>""']+|[\p{L}\p{N}_.+\-]+@[\p{L}\p{N}.\-]+\.[\p{L}]{2,}", RegexOptions.IgnoreCase);

        /// <summary>
        /// Combining marks count as letters, so accented letters written in decomposed form stay
        /// inside a word.
        /// </summary>
        private static bool Letter(char value) { return char.IsLetter(value) || char.GetUnicodeCategory(value) == UnicodeCategory.NonSpacingMark || char.GetUnicodeCategory(value) == UnicodeCategory.SpacingCombiningMark; }
        /// <summary>
        /// Characters allowed inside a word; apostrophes and hyphens are not allowed at its ends.
        /// </summary>
        private static bool Part(char value) { return Letter(value) || value == '\'' || value == '’' || value == '-'; }
        /// <summary>
        /// Line breaks are kept, so line structure survives masking.
        /// </summary>
        private static void Blank(char[] text, int start, int end)
        {
            for (int i = start; i < end; i++) if (text[i] != '\r' && text[i] != '\n') text[i] = ' ';
        }

        /// <summary>
        /// Null is treated as empty. The result always has the same length as the input, because
        /// every change replaces a character in place.
        /// </summary>
        public static string Mask(string source)
        {
            source = source ?? "";
            var result = source.ToCharArray(); string raw = ""; var markup = new[] { "pre", "code", "script", "style", "textarea", "svg", "math", "xmp" };
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                // A '<' starts a tag only when followed by a letter, '/', '!' or '?', so text like
                // "3 < 4" is left alone.
                if (c == '<' && i + 1 < source.Length && (char.IsLetter(source[i + 1]) || source[i + 1] == '/' || source[i + 1] == '!' || source[i + 1] == '?'))
                {
                    int j = i + 1; bool close = source[j] == '/'; if (close) j++;
                    int k = j; while (k < source.Length && char.IsLetterOrDigit(source[k])) k++;
                    string name = source.Substring(j, k - j).ToLowerInvariant();
                    int end;
                    if (i + 4 <= source.Length && source.Substring(i, 4) == "<!--")
                    {
                        int found = source.IndexOf("-->", i + 4, StringComparison.Ordinal); end = found < 0 ? source.Length : found + 3;
                    }
                    else
                    {
                        // A tag ends at the first '>' outside quotes, or at the end of the text; a
                        // comment runs to "-->" or to the end.
                        end = i + 1; char quote = '\0';
                        while (end < source.Length)
                        {
                            char value = source[end++];
                            if (quote != '\0') { if (value == quote) quote = '\0'; continue; }
                            if (value == '\'' || value == '"') quote = value;
                            else if (value == '>') break;
                        }
                    }
                    Blank(result, i, end);
                    // Opening a listed element that is not self-closing enters raw mode, where
                    // everything is blanked; tags inside raw mode are still blanked, but only the
                    // matching closing tag ends it.
                    if (close && name == raw) raw = "";
                    else if (!close && raw.Length == 0 && Array.IndexOf(markup, name) >= 0 && (end < 2 || source[end - 2] != '/')) raw = name;
                    i = end - 1; continue;
                }
                if (raw.Length > 0) { result[i] = c == '\n' || c == '\r' ? c : ' '; continue; }
                if (c == '&')
                {
                    // Entities up to about 32 characters ending in ';', like "&amp;" or "&#233;",
                    // are blanked; a bare '&' is kept.
                    int j = i + 1; while (j < source.Length && j - i <= 32 && (char.IsLetterOrDigit(source[j]) || source[j] == '#')) j++;
                    if (j < source.Length && source[j] == ';' && j > i + 1) { Blank(result, i, j + 1); i = j; continue; }
                }
            }
            string masked = new string(result);
            // Addresses are matched against the text with tags already blanked, then blanked in
            // the same array.
            foreach (Match match in Addresses.Matches(masked)) Blank(result, match.Index, match.Index + match.Length);
            return new string(result);
        }

        /// <summary>
        /// Valid words are 1 to 128 characters, start with a letter (not a mark), end with a letter
        /// or mark, and contain only letters, marks, apostrophes and hyphens; "d'água" passes,
        /// "-sim" and "abc1" fail.
        /// </summary>
        public static bool ValidWord(string word)
        {
            if (string.IsNullOrEmpty(word) || word.Length > 128 || !char.IsLetter(word[0]) || !Letter(word[word.Length - 1])) return false;
            foreach (char value in word) if (!Part(value)) return false;
            return true;
        }

        /// <summary>
        /// Rejects a word touching a digit on either side, so the "px" in "12px" is not checked.
        /// </summary>
        private static SpellingWord FromRange(string source, string masked, int start, int end)
        {
            if (start > 0 && char.IsDigit(masked[start - 1]) || end < masked.Length && char.IsDigit(masked[end])) return null;
            string value = source.Substring(start, end - start);
            return ValidWord(value) ? new SpellingWord { Start = start, Length = end - start, Value = value } : null;
        }

        /// <summary>
        /// With ending true, the word ending just before position is wanted, so position 0 gives
        /// null; otherwise it is the word at position. The range spreads over word characters both
        /// ways, then drops leading and trailing apostrophes or hyphens: in "o 'casa' x" with
        /// position 4, the range 2..8 shrinks to 3..7, "casa".
        /// </summary>
        public static SpellingWord WordAt(string source, int position, bool ending)
        {
            string masked = Mask(source); if (masked.Length == 0 || (ending && position <= 0)) return null;
            // Clamped into the text, so a position past the end looks at the last character.
            int start = Math.Max(0, Math.Min(position - (ending ? 1 : 0), masked.Length - 1));
            // A position just after a word, such as on the following space, steps back onto it.
            if (!Letter(masked[start]) && start > 0 && Letter(masked[start - 1])) start--;
            if (!Part(masked[start])) return null;
            int end = start + 1;
            while (start > 0 && Part(masked[start - 1])) start--;
            while (end < masked.Length && Part(masked[end])) end++;
            while (start < end && !Letter(masked[start])) start++;
            while (end > start && !Letter(masked[end - 1])) end--;
            return FromRange(source, masked, start, end);
        }

        public static IEnumerable<SpellingWord> AllWords(string source)
        {
            string masked = Mask(source);
            foreach (Match match in Words.Matches(masked))
            {
                var value = FromRange(source, masked, match.Index, match.Index + match.Length);
                if (value != null) yield return value;
            }
        }

        /// <summary>
        /// Refuses blank replacements and ones containing angle brackets, line breaks or NUL. The
        /// box text must still hold the word at its range, and WordAt must find exactly that range,
        /// so a word that has grown since, such as "teh" typed on to "tehx", is refused.
        /// </summary>
        public static bool TryReplace(TextBoxBase box, SpellingWord word, string replacement)
        {
            if (box == null || box.IsDisposed || box.ReadOnly || word == null || string.IsNullOrWhiteSpace(replacement) ||
                replacement.IndexOfAny(new[] { '<', '>', '\r', '\n', '\0' }) >= 0) return false;
            string source = box.Text;
            if (word.Start < 0 || word.Length <= 0 || word.Start + word.Length > source.Length || source.Substring(word.Start, word.Length) != word.Value) return false;
            var current = WordAt(source, word.Start, false);
            if (current == null || current.Start != word.Start || current.Length != word.Length) return false;
            // The selection is moved onto the word and checked again before replacing; on a
            // mismatch the earlier selection is restored, clamped to the current text length.
            // After a replacement the caret sits just after the new text.
            int selectionStart = box.SelectionStart, selectionLength = box.SelectionLength;
            box.Select(word.Start, word.Length);
            if (box.SelectionStart != word.Start || box.SelectionLength != word.Length || box.SelectedText != word.Value || box.Text != source)
            {
                int restoredStart = Math.Min(selectionStart, box.TextLength);
                box.Select(restoredStart, Math.Min(selectionLength, box.TextLength - restoredStart));
                return false;
            }
            box.SelectedText = replacement;
            box.Select(word.Start + replacement.Length, 0);
            return true;
        }
    }
}
