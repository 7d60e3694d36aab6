// Stand-in for the AvalonEdit library (ICSharpCode.AvalonEdit, not served here): a plain-text code
// editor with the members this repository calls, editing a TextDocument through a TextBox.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit;

public class TextEditor : Control
{
    private readonly TextBox _textBox = new()
    {
        AcceptsReturn = true,
        AcceptsTab = true,
        TextWrapping = TextWrapping.NoWrap,
        FontFamily = new FontFamily("Consolas"),
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };

    public TextEditor()
    {
        IsTabStop = false;
        AddVisualChild(_textBox);
        AddLogicalChild(_textBox);
        // Typing updates the document; a change made through the document (Text, Insert) is
        // written back to the box. Both paths end in one TextChanged of the editor.
        _textBox.TextChanged += (_, _) => Document.Text = _textBox.Text;
        Document.TextChanged += (_, _) =>
        {
            if (_textBox.Text != Document.Text)
            {
                _textBox.Text = Document.Text;
            }

            TextChanged?.Invoke(this, EventArgs.Empty);
        };
    }

    public event EventHandler? TextChanged;

    public TextDocument Document { get; } = new();

    public string Text
    {
        get => Document.Text;
        set => Document.Text = value;
    }

    public int CaretOffset
    {
        get => _textBox.CaretIndex;
        set => _textBox.CaretIndex = Math.Clamp(value, 0, Document.TextLength);
    }

    /// <summary>
    /// Kept for the caller; this stand-in draws all text plainly whatever definition is set.
    /// </summary>
    public IHighlightingDefinition? SyntaxHighlighting { get; set; }

    /// <summary>
    /// Scrolls the 1-based line into view; the column is not needed, as the caret keeps its
    /// horizontal position visible. Before the box has laid out its lines there is nothing to scroll.
    /// </summary>
    public void ScrollTo(int line, int column)
    {
        var index = Math.Max(0, line - 1);
        if (index < _textBox.LineCount)
        {
            _textBox.ScrollToLine(index);
        }
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _textBox;

    protected override System.Collections.IEnumerator LogicalChildren => new[] { _textBox }.GetEnumerator();

    protected override Size MeasureOverride(Size constraint)
    {
        _textBox.Measure(constraint);
        return _textBox.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _textBox.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        // Focus given to the editor itself (Focus()) goes on to the text box.
        if (ReferenceEquals(e.NewFocus, this))
        {
            _textBox.Focus();
        }
    }
}
