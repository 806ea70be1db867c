using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MeltaTix.Core.Text;

/// <summary>Spoken text splits into its own language runs, so an English line reaches an English voice.</summary>
public static class LanguageRuns
{
    /// <summary>Consecutive sentences of one language join into a run. A fragment with fewer than three letters keeps the previous run's language.</summary>
    public static IReadOnlyList<(string Lang, string Text)> Split(string text)
    {
        var runs = new List<(string, StringBuilder)>();

        foreach (var sentence in Sentences(text))
        {
            var shortFragment = sentence.Count(char.IsLetter) < 3;
            // A short first fragment has no previous run, so its language is still guessed. "OK."
            // (two letters) joins the previous run.
            var lang = shortFragment && runs.Count > 0 ? runs[^1].Item1 : TextTools.GuessLanguage(sentence);

            if (runs.Count > 0 && runs[^1].Item1 == lang)
                runs[^1].Item2.Append(' ').Append(sentence);
            else
                runs.Add((lang, new StringBuilder(sentence)));
        }

        // Trims each run and drops runs left empty.
        return runs.Select(r => (r.Item1, r.Item2.ToString().Trim())).Where(r => r.Item2.Length > 0).ToList();
    }

    /// <summary>Splits at line breaks and at sentence-ending punctuation followed by whitespace or the end of the text.</summary>
    static IEnumerable<string> Sentences(string text)
    {
        var current = new StringBuilder();
        // Dropping carriage returns makes CRLF and LF text split the same way, at '\n' only.
        var chars = text.Replace("\r", string.Empty);

        for (int i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            if (c == '\n') { var done = current.ToString().Trim(); if (done.Length > 0) yield return done; current.Clear(); continue; }

            current.Append(c);
            var ended = i + 1 >= chars.Length || char.IsWhiteSpace(chars[i + 1]);
            // A dot splits only before whitespace or the end of the text, so "3.5" stays whole.
            // The list includes Arabic-script punctuation.
            if (c is '.' or '!' or '?' or '؟' or '؛' or ';' && ended)
            { yield return current.ToString().Trim(); current.Clear(); }
        }

        // Emits trailing text that has no closing punctuation.
        var last = current.ToString().Trim();
        if (last.Length > 0) yield return last;
    }
}
