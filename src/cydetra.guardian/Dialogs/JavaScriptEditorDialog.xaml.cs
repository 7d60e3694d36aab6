/*
 * Hosts an AvalonEdit editor for a script: the text passed to the constructor is loaded into the
 * editor, and the edited text is exposed through ResultScript. When the window loads, highlighting
 * is applied, the text is set and a function list is built. Every text change copies the text to
 * ResultScript and rescans it with two regexes to rebuild that list, and picking an entry moves
 * the caret to the function's name. A combo box inserts ctx expressions at the caret. A help
 * overlay shows paragraphs built from string resources. Because ResultScript follows every edit,
 * it still holds the last text after Cancel, so callers should check DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using cydetra.Controls.CydetraWindowNS;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;

namespace cydetra.guardian.Dialogs;

public partial class JavaScriptEditorDialog : CydetraDlgWindow
{
    private readonly string _initialScript;

    public JavaScriptEditorDialog(string script)
    {
        InitializeComponent();
        // A null script becomes empty, so OnLoaded never assigns null to the editor or to
        // ResultScript.
        _initialScript = script ?? string.Empty;
        // This collection instance is kept for the dialog's lifetime and refilled in place by
        // RefreshFunctionList, because the property has no setter.
        FunctionItems = [];
        // Each option's Expression is inserted verbatim; the last one inserts a call with
        // placeholder arguments that the user is expected to overwrite.
        CtxFieldOptions = new[]
        {
            new JavaScriptCtxFieldOption("ctx.folderName"),
            new JavaScriptCtxFieldOption("ctx.sourceKind"),
            new JavaScriptCtxFieldOption("ctx.fullPath"),
            new JavaScriptCtxFieldOption("ctx.fileName"),
            new JavaScriptCtxFieldOption("ctx.fileNameWithoutExtension"),
            new JavaScriptCtxFieldOption("ctx.extension"),
            new JavaScriptCtxFieldOption("ctx.directoryPath"),
            new JavaScriptCtxFieldOption("ctx.rootFolderPath"),
            new JavaScriptCtxFieldOption("ctx.relativePath"),
            new JavaScriptCtxFieldOption("ctx.previousPath"),
            new JavaScriptCtxFieldOption("ctx.isFile"),
            new JavaScriptCtxFieldOption("ctx.isDirectory"),
            new JavaScriptCtxFieldOption("ctx.sizeInBytes"),
            new JavaScriptCtxFieldOption("ctx.createdUtc"),
            new JavaScriptCtxFieldOption("ctx.lastWriteUtc"),
            new JavaScriptCtxFieldOption("ctx.combinePath(\"base\", \"child\")")
        };
        DataContext = this;
        // The editor text and the function list are filled in OnLoaded rather than here.
        Loaded += OnLoaded;
    }

    public string ResultScript { get; private set; } = string.Empty;

    public ObservableCollection<JavaScriptFunctionListItem> FunctionItems { get; }

    public IReadOnlyList<JavaScriptCtxFieldOption> CtxFieldOptions { get; }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplyJavaScriptHighlighting();
        ScriptEditor.Text = _initialScript;
        // ResultScript matches the initial script even if the user never edits.
        ResultScript = _initialScript;
        RefreshFunctionList();
    }

    /// <summary>
    /// Runs on every change and rescans the whole text, so the function list always reflects the
    /// current contents.
    /// </summary>
    private void ScriptEditor_TextChanged(object sender, System.EventArgs e)
    {
        ResultScript = ScriptEditor.Text;
        RefreshFunctionList();
    }

    private void FunctionsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores a null selection, such as the one left when the list is cleared and refilled.
        if (FunctionsListBox.SelectedItem is not JavaScriptFunctionListItem item)
        {
            return;
        }

        ScriptEditor.Focus();
        // Offset points at the function's name, not at the keyword, so the caret lands on the
        // name; the view scrolls to column 1 of that line.
        ScriptEditor.CaretOffset = item.Offset;
        var line = ScriptEditor.Document.GetLineByOffset(item.Offset);
        ScriptEditor.ScrollTo(line.LineNumber, 1);
    }

    private void CtxFieldComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox comboBox || comboBox.SelectedItem is not JavaScriptCtxFieldOption option)
        {
            return;
        }

        var insertText = option.Expression;
        var offset = ScriptEditor.CaretOffset;
        ScriptEditor.Document.Insert(offset, insertText);
        // Puts the caret after the inserted text; for example, inserting "ctx.fileName" (12
        // characters) at offset 10 leaves the caret at 22.
        ScriptEditor.CaretOffset = offset + insertText.Length;
        ScriptEditor.Focus();

        // Resetting to -1 lets the same option be picked again. The SelectionChanged event this
        // raises has no selected option, so the guard above returns.
        comboBox.SelectedIndex = -1;
        e.Handled = true;
    }

    private void ShowReturnHelp_Click(object sender, RoutedEventArgs e)
    {
        // A missing resource shows the key itself as the title.
        HelpOverlayTitle.Text = GetStringResource("JavaScriptEditor_ReturnHelpTitle");
        HelpOverlayContent.Document = BuildReturnHelpDocument();
        HelpOverlay.Visibility = Visibility.Visible;
    }

    private void CloseHelpOverlay_Click(object sender, RoutedEventArgs e)
    {
        HelpOverlay.Visibility = Visibility.Collapsed;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Copies the text once more so the result matches exactly what the editor holds when the
        // dialog closes.
        ResultScript = ScriptEditor.Text;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ApplyJavaScriptHighlighting()
    {
        var definition = HighlightingManager.Instance.GetDefinition("JavaScript");
        // If no "JavaScript" definition is registered, the editor keeps its current highlighting.
        if (definition != null)
        {
            ScriptEditor.SyntaxHighlighting = definition;
        }
    }

    private void RefreshFunctionList()
    {
        var items = new List<JavaScriptFunctionListItem>();
        CollectFunctions(items, ScriptEditor.Text, FunctionDeclarationRegex);
        CollectFunctions(items, ScriptEditor.Text, ArrowFunctionDeclarationRegex);

        // Keeps one entry per name (case-sensitive), choosing the earliest offset, then sorts by
        // position. For example, "function run(" at 0 and "const run = () =>" at 40 produce a
        // single "run" entry at offset 9.
        var uniqueItems = items
            .GroupBy(item => item.Name, StringComparer.Ordinal)
            .Select(group => group.OrderBy(item => item.Offset).First())
            .OrderBy(item => item.Offset)
            .ToList();

        FunctionItems.Clear();
        foreach (var item in uniqueItems)
        {
            FunctionItems.Add(item);
        }
    }

    private static void CollectFunctions(List<JavaScriptFunctionListItem> target, string source, Regex regex)
    {
        foreach (Match match in regex.Matches(source))
        {
            if (!match.Success || !match.Groups["name"].Success)
            {
                continue;
            }

            var name = match.Groups["name"].Value;
            // Only the exact, case-sensitive name "run" is flagged as the entry point.
            target.Add(new JavaScriptFunctionListItem
            {
                Name = name,
                Offset = match.Groups["name"].Index,
                IsEntryPoint = string.Equals(name, "run", StringComparison.Ordinal)
            });
        }
    }

    private string GetStringResource(string key)
    {
        // Falls back to the key when the resource is missing or is not a string.
        return TryFindResource(key) as string ?? key;
    }

    private FlowDocument BuildReturnHelpDocument()
    {
        var document = new FlowDocument
        {
            PagePadding = new Thickness(0),
            TextAlignment = TextAlignment.Left
        };

        AddParagraph(document, GetStringResource("JavaScriptEditor_ReturnHelpIntro"));
        AddParagraph(document, GetStringResource("JavaScriptEditor_ReturnHelpNull"));
        AddParagraph(document, GetStringResource("JavaScriptEditor_ReturnHelpString"));
        AddParagraph(document, GetStringResource("JavaScriptEditor_ReturnHelpObject"));
        AddParagraph(document, GetStringResource("JavaScriptEditor_ReturnHelpFields"));
        AddParagraph(document, GetStringResource("JavaScriptEditor_ReturnHelpExamples"));

        return document;
    }

    private void AddParagraph(FlowDocument document, string text)
    {
        // A literal backslash-n in the resource text becomes a line break. "a\nb" yields Run "a",
        // LineBreak, Run "b", and null text yields an empty paragraph.
        var lines = (text ?? string.Empty).Replace("\\n", Environment.NewLine).Split([Environment.NewLine], StringSplitOptions.None);
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0, 0, 0, 12)
        };

        for (var index = 0; index < lines.Length; index++)
        {
            if (index > 0)
            {
                paragraph.Inlines.Add(new LineBreak());
            }

            paragraph.Inlines.Add(new Run(lines[index]));
        }

        document.Blocks.Add(paragraph);
    }

    /// <summary>
    /// A plain text match: any "function" keyword followed by a name that starts with a letter,
    /// underscore or $ and then "(" is listed, including async functions.
    /// </summary>
    private static readonly Regex FunctionDeclarationRegex = new(
        @"function\s+(?<name>[A-Za-z_$][\w$]*)\s*\(",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches const, let or var bindings to arrow functions with either a parenthesized parameter
    /// list (which cannot contain ")") or a single bare parameter, with optional async.
    /// </summary>
    private static readonly Regex ArrowFunctionDeclarationRegex = new(
        @"(?:const|let|var)\s+(?<name>[A-Za-z_$][\w$]*)\s*=\s*(?:async\s*)?(?:\([^)]*\)|[A-Za-z_$][\w$]*)\s*=>",
        RegexOptions.Compiled);

    /// <summary>
    /// Offset is the character index of the name within the editor text.
    /// </summary>
    public sealed class JavaScriptFunctionListItem
    {
        public required string Name { get; init; }
        public required int Offset { get; init; }
        public required bool IsEntryPoint { get; init; }
    }

    public sealed class JavaScriptCtxFieldOption
    {
        public JavaScriptCtxFieldOption(string expression)
        {
            Expression = expression;
        }

        public string Expression { get; }
    }
}
