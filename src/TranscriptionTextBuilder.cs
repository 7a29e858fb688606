using System.Text;

namespace Transcribe2Text;

/// <summary>
/// Groups Whisper result tokens into readable plain-text paragraphs.
/// Longer pauses trigger natural paragraph breaks; a hard cap prevents
/// unbroken blocks regardless of pauses.
/// </summary>
internal sealed class TranscriptionTextBuilder
{
    // Length thresholds (in characters) for paragraph formatting
    private const int PreferredParagraphLength = 320;   // Ideal paragraph length
    private const int MaximumParagraphLength   = 650;   // Hard cap (returns paragraph to avoid huge blocks)

    private readonly bool _automaticParagraphFormatting;
    private readonly List<string> _paragraphs;
    private readonly StringBuilder _currentParagraph;
    private TimeSpan _lastEndTime;

    public TranscriptionTextBuilder(
        bool automaticParagraphFormatting)
    {
        _automaticParagraphFormatting = automaticParagraphFormatting;
        _paragraphs = [];
        _currentParagraph = new StringBuilder();
    }

    public void Append(
        string text,
        TimeSpan start,
        TimeSpan end)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (_automaticParagraphFormatting
            && _currentParagraph.Length > 0)
        {
            var pause =
                start - _lastEndTime;

            var startsLikeIndependentThought =
                char.IsDigit(text.TrimStart().FirstOrDefault());

            // Only reached with a non-empty paragraph; below 320 characters neither a final
            // punctuation mark nor a long pause from this clause alone ends it.
            var endsLikeSentence =
                _currentParagraph.Length >= PreferredParagraphLength
                && (_currentParagraph[_currentParagraph.Length - 1] is '.' or '!' or '?'
                    || pause >= TimeSpan.FromMilliseconds(2200));

            // The check uses the raw token length, so the cap can be exceeded by the separator
            // space and trimmed whitespace; a single token over 650 still gets appended whole.
            var tooLong =
                _currentParagraph.Length + text.Length
                > MaximumParagraphLength;

            // A pause of 2.2 seconds or more breaks regardless of length. A token starting with a
            // digit breaks once the paragraph holds 120 characters.
            if (tooLong
                || pause >= TimeSpan.FromMilliseconds(2200)
                || (startsLikeIndependentThought
                    && _currentParagraph.Length >= 120)
                || endsLikeSentence)
            {
                CompleteParagraph();
            }
        }

        var normalized =
            text.Trim();

        if (_currentParagraph.Length > 0)
        {
            _currentParagraph.Append(' ');
        }

        _currentParagraph.Append(normalized);

        // Recorded even when formatting is off, so the next pause is measured from this token's
        // end.
        _lastEndTime =
            end;
    }

    /// <summary>
    /// Closes the paragraph in progress and returns the paragraphs separated by a blank line.
    /// </summary>
    public string Build()
    {
        CompleteParagraph();

        return string.Join(
            Environment.NewLine + Environment.NewLine,
            _paragraphs);
    }

    private void CompleteParagraph()
    {
        var paragraph =
            _currentParagraph.ToString().Trim();

        // Avoids adding an empty paragraph.
        if (paragraph.Length > 0)
        {
            _paragraphs.Add(paragraph);
        }

        _currentParagraph.Clear();
    }
}
