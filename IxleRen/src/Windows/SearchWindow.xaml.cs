/*
 * Implements live search: every text change runs TweakCatalog.Search with a limit of 40 hits,
 * wraps each hit in a SearchRow bound to the result list, and selects the first row. The current
 * selection is an index in _selected, mirrored into the row's IsSelected, which raises
 * PropertyChanged so the item template can highlight it. Arrow keys, mouse hover, Enter and click
 * all go through Select and ActivateRow. An unavailable row only shows its reason, an action runs
 * in place, and a section or preset closes the window and hands navigation to Host.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxleRen.Services;
using Wpf.Ui.Common;

namespace IxleRen.Windows;

/// <summary>
/// Окно живого поиска: разделы, пресеты и быстрые действия в одном
/// списке. Esc закрывает, Enter открывает выбранный пункт.
/// </summary>
public partial class SearchWindow : Window
{
    /// <summary>
    /// Refresh replaces this list wholesale, and _selected is an index into the current list, with
    /// -1 meaning no selection.
    /// </summary>
    private List<SearchRow> _rows = new();
    private int _selected = -1;
    /// <summary>
    /// Starts at -1, which no real count can equal, so the first Refresh always animates the count
    /// text.
    /// </summary>
    private int _lastResultCount = -1;

    public SearchWindow()
    {
        InitializeComponent();
        HintText.Text = LocalizationService.T("Enter — открыть или выполнить, ↑↓ — выбрать, Esc — закрыть. Быстрые действия выполняются прямо из поиска.");
        CountText.Text = string.Empty;
        UiAnimation.PrepareWindowOpen(this);
        Loaded += (_, _) =>
        {
            UiAnimation.AnimateWindowOpen(this);
            QueryBox.Focus();
        };
        Refresh();
    }

    /// <summary>Главное окно — для навигации по разделам и открытия пресетов.</summary>
    public MainWindow? Host { get; init; }

    private void Refresh()
    {
        var hits = TweakCatalog.Search(QueryBox.Text, 40);
        _rows = hits.Select(hit => new SearchRow(hit)).ToList();
        ResultList.ItemsSource = _rows;
        // By this point _rows already holds the new rows, so Select clears IsSelected on a fresh
        // row, which starts unselected anyway. The new containers may not exist yet, so
        // BringIntoView can be skipped here.
        Select(_rows.Count > 0 ? 0 : -1);
        EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        CountText.Text = string.IsNullOrWhiteSpace(QueryBox.Text)
            ? LocalizationService.T("Начните вводить название твика, раздела или действия.")
            : LocalizationService.TF("Найдено: {0}.", _rows.Count);
        // Animates only when the number changes; for example, typing that keeps 12 hits at 12
        // leaves the text still.
        if (_lastResultCount != _rows.Count)
        {
            UiAnimation.FadeSlideIn(CountText, 3, 160, 0, 0, 1);
        }
        _lastResultCount = _rows.Count;
        AnimateResults();
    }

    private void AnimateResults()
    {
        if (!UiAnimation.IsActive)
        {
            return;
        }
        // Deferred to Loaded priority, and UpdateLayout is forced, so item containers exist after
        // ItemsSource changed. Rows without a generated container contribute null entries to the
        // list.
        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            ResultList.UpdateLayout();
            UiAnimation.StaggerElements(_rows
                .Select(row => ResultList.ItemContainerGenerator.ContainerFromItem(row) as FrameworkElement)
                .ToList());
            if (EmptyText.Visibility == Visibility.Visible)
            {
                UiAnimation.FadeSlideIn(EmptyText, 4, 160, 0, 0, 1);
            }
        });
    }

    /// <summary>Выбирает строку результатов и подсвечивает её в интерфейсе.</summary>
    private void Select(int index, bool animate = false)
    {
        if (_selected >= 0 && _selected < _rows.Count)
        {
            _rows[_selected].IsSelected = false;
        }
        _selected = index;
        if (_selected < 0 || _selected >= _rows.Count)
        {
            return;
        }
        _rows[_selected].IsSelected = true;
        // A row whose container has not been generated only gets its IsSelected flag set, with no
        // scrolling or pulse.
        if (ResultList.ItemContainerGenerator.ContainerFromItem(_rows[_selected]) is FrameworkElement container)
        {
            container.BringIntoView();
            if (animate)
            {
                UiAnimation.PulseScale(container);
            }
        }
    }

    private void Move(int delta)
    {
        if (_rows.Count == 0)
        {
            return;
        }
        // Wraps around. With 5 rows, Up from 0 gives -1, which becomes 4, and Down from 4 gives 5,
        // which becomes 0. With no selection, either direction picks row 0.
        int next = _selected < 0 ? 0 : _selected + delta;
        if (next < 0)
        {
            next = _rows.Count - 1;
        }
        else if (next >= _rows.Count)
        {
            next = 0;
        }
        Select(next, animate: true);
    }

    /// <summary>
    /// Uses the preview stage so Esc, arrows and Enter are handled before the focused QueryBox
    /// receives them. Other keys pass to base, so typing still reaches the box.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                Close();
                break;
            case Key.Down:
                e.Handled = true;
                Move(1);
                break;
            case Key.Up:
                e.Handled = true;
                Move(-1);
                break;
            case Key.Enter:
                e.Handled = true;
                ActivateSelected();
                break;
            default:
                base.OnPreviewKeyDown(e);
                break;
        }
    }

    private void QueryBox_TextChanged(object sender, TextChangedEventArgs e) => Refresh();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed)
        {
            return;
        }
        // Clicks on buttons, text boxes, scroll areas or the result list never start a drag.
        if (IsInteractive(e.OriginalSource as DependencyObject))
        {
            return;
        }
        try
        {
            DragMove();
        }
        catch
        {
        }
    }

    private static bool IsInteractive(DependencyObject? node)
    {
        while (node != null)
        {
            if (node is System.Windows.Controls.Primitives.ButtonBase
                or System.Windows.Controls.Primitives.TextBoxBase
                or ScrollViewer
                or ItemsControl)
            {
                return true;
            }
            // A non-Visual node, such as a text element inside a document, ends the walk with no
            // match.
            node = node is Visual ? VisualTreeHelper.GetParent(node) : null;
        }
        return false;
    }

    private void Result_Click(object sender, MouseButtonEventArgs e)
    {
        // Each result element carries its SearchRow in Tag; a click on anything else is ignored.
        if (sender is FrameworkElement element && element.Tag is SearchRow row)
        {
            ActivateRow(row);
        }
    }

    private void Result_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is SearchRow row)
        {
            int index = _rows.IndexOf(row);
            if (index >= 0)
            {
                // Hover selects without the pulse animation; only keyboard moves pass animate as
                // true.
                Select(index);
            }
        }
    }

    private void Result_MouseLeave(object sender, MouseEventArgs e)
    {
        // Выбор остаётся за последней наведённой строкой.
    }

    private void ActivateSelected()
    {
        if (_selected >= 0 && _selected < _rows.Count)
        {
            ActivateRow(_rows[_selected]);
        }
    }

    /// <summary>Открывает пункт поиска: раздел или пресет — переходом, действие — выполнением прямо отсюда.</summary>
    private async void ActivateRow(SearchRow row)
    {
        var entry = row.Entry;
        var availability = row.Availability;
        // An unavailable item shows a dialog with its reason, or a generic message when the reason
        // is blank, and nothing else happens.
        if (!availability.IsAvailable)
        {
            await Dialogs.ShowInfoAsync(
                "Недоступно на этой системе",
                string.IsNullOrWhiteSpace(availability.Reason)
                    ? "Этот пункт недоступен на вашей версии Windows."
                    : availability.Reason);
            return;
        }
        // Actions run while the search window stays open, so several can be run in a row.
        if (entry.Kind == TweakKind.Action)
        {
            await RunActionAsync(entry);
            return;
        }
        // The window closes before navigating. A preset id takes precedence over a route, and with
        // no Host neither is opened.
        Close();
        if (!string.IsNullOrWhiteSpace(entry.PresetId))
        {
            Host?.OpenPreset(entry.PresetId!);
        }
        else if (!string.IsNullOrWhiteSpace(entry.Route))
        {
            Host?.NavigateByTag(entry.Route!, false);
        }
    }

    /// <summary>Запускает действие из индекса с тем же подтверждением, что и в обычных разделах.</summary>
    private static async Task RunActionAsync(TweakEntry entry)
    {
        // An entry without a Run delegate does nothing.
        if (entry.Run == null)
        {
            return;
        }
        // Asks for confirmation only when NeedsConfirm is set; declining returns without running.
        if (entry.NeedsConfirm && !await Dialogs.ShowConfirmAsync(entry.Title,
                LocalizationService.TF("Выполнить действие «{0}»?", LocalizationService.T(entry.Title))))
        {
            return;
        }
        // A failure appears as an error dialog with the exception message; a success dialog
        // appears only when NotifyOnSuccess is set.
        try
        {
            await entry.Run();
            if (entry.NotifyOnSuccess)
            {
                await Dialogs.ShowInfoAsync("Готово", LocalizationService.TF("Действие «{0}» выполнено.", LocalizationService.T(entry.Title)));
            }
        }
        catch (Exception ex)
        {
            await Dialogs.ShowErrorAsync("Ошибка", ex.Message);
        }
    }
}

/// <summary>Строка результатов поиска для привязки WPF.</summary>
public sealed class SearchRow : INotifyPropertyChanged
{
    private bool _isSelected;

    public SearchRow(TweakSearchHit hit)
    {
        Entry = hit.Entry;
        Availability = hit.Availability;
        Title = LocalizationService.T(hit.Entry.Title);
        // Builds the subtitle from the kind label followed by the localized category and
        // description, skipping blank parts and joining the rest with " · ".
        var parts = new List<string> { TweakCatalog.KindLabel(hit.Entry.Kind) };
        if (!string.IsNullOrWhiteSpace(hit.Entry.Category))
        {
            parts.Add(LocalizationService.T(hit.Entry.Category));
        }
        if (!string.IsNullOrWhiteSpace(hit.Entry.Description))
        {
            parts.Add(LocalizationService.T(hit.Entry.Description));
        }
        Subtitle = string.Join(" · ", parts);
        // An unavailable entry shows its availability reason as is; otherwise the localized state
        // is shown, or an empty string when there is none.
        State = !hit.Availability.IsAvailable
            ? hit.Availability.Reason
            : string.IsNullOrWhiteSpace(hit.State) ? string.Empty : LocalizationService.T(hit.State);
    }

    public TweakEntry Entry { get; }

    public WindowsVersionService.Availability Availability { get; }

    public string Title { get; }

    public string Subtitle { get; }

    /// <summary>Краткий статус твика («Включён», «Не настроен», причина недоступности), может быть пустым.</summary>
    public string State { get; }

    /// <summary>
    /// Unrecognised kinds fall back to the document icon.
    /// </summary>
    public SymbolRegular Icon => Entry.Kind switch
    {
        TweakKind.Section => SymbolRegular.Navigation24,
        TweakKind.Preset => SymbolRegular.Apps24,
        TweakKind.Action => SymbolRegular.Flash24,
        _ => SymbolRegular.Document24,
    };

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Skips the notification when the value is unchanged, so repeated Select calls on the
            // same row do not redraw it.
            if (_isSelected == value)
            {
                return;
            }
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
