// Stand-in for the maker's control library cydetra.Controls (not served anywhere): the menu entry
// model that the main window's view model builds its menu from.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace cydetra.Controls.MainMenu;

public class MenuItem : INotifyPropertyChanged
{
    private string _header;
    private ICommand? _command;
    private string? _inputGestureText;
    private Key _key;
    private ModifierKeys _modifierKeys = ModifierKeys.None;
    private bool _isEnabled = true;

    public MenuItem(string header)
    {
        _header = header;
    }

    public MenuItem(string header, ICommand command)
        : this(header)
    {
        _command = command;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// "-" stands for a separator.
    /// </summary>
    public string Header { get => _header; set => Set(ref _header, value); }

    public ICommand? Command { get => _command; set => Set(ref _command, value); }

    public ObservableCollection<MenuItem> Items { get; } = new();

    public string? InputGestureText { get => _inputGestureText; set => Set(ref _inputGestureText, value); }

    public Key Key { get => _key; set => Set(ref _key, value); }

    public ModifierKeys ModifierKeys { get => _modifierKeys; set => Set(ref _modifierKeys, value); }

    public bool IsEnabled { get => _isEnabled; set => Set(ref _isEnabled, value); }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
