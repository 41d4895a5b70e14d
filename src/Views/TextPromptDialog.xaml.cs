/*
 * Shows a text prompt window and lets its view model decide when to close. On success it stores
 * the entered text in Result and sets DialogResult to true. On cancel it only closes, so Result
 * stays null.
 */
namespace Launcher.App.Views;

using System.Windows;
using System.Windows.Controls;
using Launcher.App.ViewModels;
using Launcher.Core.Localization;
using Wpf.Ui.Controls;

public partial class TextPromptDialog : FluentWindow
{
    private readonly TextPromptViewModel _viewModel;

    public string? Result { get; private set; }

    public TextPromptDialog(TextPromptViewModel viewModel)
    {
        this.InitializeComponent();
        this._viewModel = viewModel;
        this.DataContext = viewModel;

        viewModel.Succeeded += (_, text) =>
        {
            this.Result = text;
            this.DialogResult = true;
            this.Close();
        };
        viewModel.Cancelled += (_, _) => this.Close();
    }

    /// <summary>
    /// Sets the window title and passes the label and default text on to the view model.
    /// </summary>
    public void Initialize(string title, string label, string defaultValue)
    {
        this.Title = title;
        this._viewModel.Initialize(label, defaultValue);
    }
}
