// Stand-in for the AvalonEdit library (ICSharpCode.AvalonEdit, not served here): the text model
// with the members this repository calls.
namespace ICSharpCode.AvalonEdit.Document;

public sealed class TextDocument
{
    private string _text = string.Empty;

    public event EventHandler? TextChanged;

    public string Text
    {
        get => _text;
        set
        {
            value ??= string.Empty;
            if (value == _text)
            {
                return;
            }

            _text = value;
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public int TextLength => _text.Length;

    public void Insert(int offset, string text)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(offset, _text.Length);
        Text = _text.Insert(offset, text ?? string.Empty);
    }

    /// <summary>
    /// The line holding the offset; lines are counted from 1 and end at '\n'.
    /// </summary>
    public DocumentLine GetLineByOffset(int offset)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(offset, _text.Length);
        var lineNumber = 1;
        for (var index = 0; index < offset; index++)
        {
            if (_text[index] == '\n')
            {
                lineNumber++;
            }
        }

        return new DocumentLine(lineNumber);
    }
}

public sealed class DocumentLine
{
    internal DocumentLine(int lineNumber) => LineNumber = lineNumber;

    public int LineNumber { get; }
}
