using System;

namespace CorretorOrtografico
{
    /// <summary>Verifica a ortografia de palavras e sugere correções.</summary>
    public interface ISpeller : IDisposable
    {
        /// <summary>
        /// When false, callers should not rely on the other members.
        /// </summary>
        bool Available { get; }
        bool IsMisspelled(string word);
        string[] Suggestions(string word);
        /// <summary>
        /// Marks a word so it is no longer treated as misspelled.
        /// </summary>
        void Ignore(string word);
    }
}
