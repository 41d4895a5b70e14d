/*
 * On load, starts the Xbox suggestion loading of a FriendsViewModel DataContext without awaiting
 * it, handing the task and a name to SafeFireAndForget; with any other DataContext nothing
 * happens.
 */
using System.Windows;
using System.Windows.Controls;
using Launcher.App.ViewModels;

namespace Launcher.App.Views;

public partial class FriendsView : UserControl
{
    public FriendsView()
    {
        InitializeComponent();

        Loaded += (_, _) =>
        {
            if (DataContext is FriendsViewModel viewModel)
            {
                TaskExtensions.SafeFireAndForget(
                    viewModel.EnsureXboxSuggestionsLoadedAsync(),
                    "EnsureXboxSuggestionsLoadedAsync");
            }
        };
    }
}
