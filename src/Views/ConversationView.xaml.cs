/*
 * Keeps the transcript scrolled to the newest message by listening to the Messages collection of
 * whatever ConversationViewModel is the DataContext, and moving that listener each time the
 * DataContext changes.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Launcher.App.ViewModels;

namespace Launcher.App.Views;

public partial class ConversationView : UserControl
{
    private INotifyCollectionChanged? _observedMessages;

    public ConversationView()
    {
        InitializeComponent();

        DataContextChanged += (_, _) => HookMessages();
        HookMessages();
    }

    private void HookMessages()
    {
        // Detach from the previous collection first, so an old DataContext stops driving scrolling
        // and the handler is never attached twice.
        if (_observedMessages is not null)
        {
            _observedMessages.CollectionChanged -= OnMessagesChanged;
        }

        _observedMessages = (DataContext as ConversationViewModel)?.Messages;
        if (_observedMessages is not null)
        {
            _observedMessages.CollectionChanged += OnMessagesChanged;
        }
    }

    // Scroll to the newest message whenever messages are appended at the end
    // of the transcript or the whole list is replaced.
    private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // An Add counts as appended when it lands on the last items; e.g. one item added to a list
        // now holding 5 has index 4 >= 5 - 1.
        var appendedAtEnd = e.Action == NotifyCollectionChangedAction.Add
            && sender is IList list
            && e.NewStartingIndex >= list.Count - (e.NewItems?.Count ?? 1);

        if (e.Action == NotifyCollectionChangedAction.Reset || appendedAtEnd)
        {
            TranscriptScroll.ScrollToEnd();
        }
    }
}
