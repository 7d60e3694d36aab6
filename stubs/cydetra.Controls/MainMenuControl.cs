// Stand-in for the maker's control library cydetra.Controls (not served anywhere): the menu bar that
// shows a tree of MainMenu.MenuItem entries and binds their shortcuts on the window it sits in.
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace cydetra.Controls.MainMenu;

public class MainMenuControl : Menu
{
    public static readonly DependencyProperty MenuItemsProperty = DependencyProperty.Register(
        nameof(MenuItems), typeof(IEnumerable), typeof(MainMenuControl),
        new PropertyMetadata(null, (d, e) => ((MainMenuControl)d).OnMenuItemsChanged(e.OldValue, e.NewValue)));

    private readonly List<KeyBinding> _keyBindings = new();
    private Window? _window;

    public MainMenuControl()
    {
        Loaded += (_, _) => Rebuild();
        Unloaded += (_, _) => RemoveKeyBindings();
    }

    /// <summary>
    /// The top-level entries; their Items are the drop-down entries, a header of "-" a separator.
    /// </summary>
    public IEnumerable? MenuItems
    {
        get => (IEnumerable?)GetValue(MenuItemsProperty);
        set => SetValue(MenuItemsProperty, value);
    }

    private void OnMenuItemsChanged(object? oldValue, object? newValue)
    {
        if (oldValue is INotifyCollectionChanged oldCollection)
        {
            oldCollection.CollectionChanged -= MenuItems_CollectionChanged;
        }

        if (newValue is INotifyCollectionChanged newCollection)
        {
            newCollection.CollectionChanged += MenuItems_CollectionChanged;
        }

        Rebuild();
    }

    private void MenuItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    private void Rebuild()
    {
        Items.Clear();
        RemoveKeyBindings();
        _window = Window.GetWindow(this);
        foreach (var item in MenuItems?.OfType<MenuItem>() ?? [])
        {
            Items.Add(CreateEntry(item));
        }
    }

    private Control CreateEntry(MenuItem item)
    {
        if (item.Header == "-")
        {
            return new Separator();
        }

        var entry = new System.Windows.Controls.MenuItem { DataContext = item };
        entry.SetBinding(HeaderedItemsControl.HeaderProperty, new Binding(nameof(MenuItem.Header)));
        entry.SetBinding(System.Windows.Controls.MenuItem.CommandProperty, new Binding(nameof(MenuItem.Command)));
        entry.SetBinding(System.Windows.Controls.MenuItem.InputGestureTextProperty, new Binding(nameof(MenuItem.InputGestureText)));
        entry.SetBinding(IsEnabledProperty, new Binding(nameof(MenuItem.IsEnabled)));
        foreach (var child in item.Items)
        {
            entry.Items.Add(CreateEntry(child));
        }

        AddKeyBinding(item);
        return entry;
    }

    /// <summary>
    /// A shortcut runs the entry's command only while the entry is enabled, as a click would.
    /// </summary>
    private void AddKeyBinding(MenuItem item)
    {
        if (_window is null || item.Key == Key.None || item.Command is null)
        {
            return;
        }

        var binding = new KeyBinding(new EnabledItemCommand(item), item.Key, item.ModifierKeys);
        _keyBindings.Add(binding);
        _window.InputBindings.Add(binding);
    }

    private void RemoveKeyBindings()
    {
        foreach (var binding in _keyBindings)
        {
            _window?.InputBindings.Remove(binding);
        }

        _keyBindings.Clear();
    }

    private sealed class EnabledItemCommand(MenuItem item) : ICommand
    {
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => item.IsEnabled && item.Command?.CanExecute(parameter) == true;

        public void Execute(object? parameter)
        {
            if (CanExecute(parameter))
            {
                item.Command!.Execute(parameter);
            }
        }
    }
}
