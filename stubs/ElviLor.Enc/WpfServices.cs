// Stand-in for the WPF services of the maker's ElviLor.Enc.Presentation framework (not available from any registry):
// dispatcher, popup dialogs and file pickers over plain WPF.
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

using Microsoft.Win32;

namespace ElviLor.Enc.Presentation;

public sealed class DispatcherService : IDispatcherService
{
    private static Dispatcher Dispatcher => Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

    public void Invoke(Action action) => Dispatcher.Invoke(action);

    public DispatcherOperation InvokeAsync(Action action) => Dispatcher.InvokeAsync(action);

    public bool CheckAccess() => Dispatcher.CheckAccess();
}

/// <summary>
/// 뷰모델의 [Navigatable] 이름과 같은 이름의 뷰를 뷰모델의 어셈블리에서 찾아 창에 띄웁니다.
/// </summary>
public sealed class DialogService : IDialogService
{
    public IDialogContext? TryCreateDialog(object viewModel, PopupOption option)
    {
        var viewName = viewModel.GetType().GetCustomAttribute<NavigatableAttribute>()?.Name;
        var viewType = viewModel.GetType().Assembly.GetTypes()
            .FirstOrDefault(type => type.Name == viewName && typeof(FrameworkElement).IsAssignableFrom(type));
        if (viewType is null)
        {
            return null;
        }

        var view = (FrameworkElement)Activator.CreateInstance(viewType)!;
        view.DataContext = viewModel;
        return new DialogContext(new Window
        {
            Content = view,
            Width = option.Width,
            Height = option.Height,
            Title = option.Title
        });
    }

    private sealed class DialogContext(Window window) : IDialogContext
    {
        public object Source => window;

        public IDialogContext Topmost(bool topmost)
        {
            window.Topmost = topmost;
            return this;
        }

        public IDialogContext EnableResize(bool enable)
        {
            window.ResizeMode = enable ? ResizeMode.CanResize : ResizeMode.NoResize;
            return this;
        }

        public IDialogContext TitleBar(bool visible)
        {
            window.WindowStyle = visible ? WindowStyle.SingleBorderWindow : WindowStyle.None;
            return this;
        }

        public IDialogContext ManualLocation(double left, double top)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = left;
            window.Top = top;
            return this;
        }

        public IDialogContext CloseListener(Action<IDialogContext> listener)
        {
            window.Closing += (_, _) => listener(this);
            return this;
        }

        public IDialogContext Show(bool modal)
        {
            if (modal)
            {
                window.ShowDialog();
            }
            else
            {
                window.Show();
            }

            return this;
        }

        public void Close() => window.Close();
    }
}

public sealed class FilePickerService : IFilePickerService
{
    public string? SaveFile(FilePickerOption option)
    {
        var dialog = new SaveFileDialog { Filter = option.Filter ?? "", DefaultExt = option.DefaultExtension ?? "" };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? OpenFile(FilePickerOption option)
    {
        var dialog = new OpenFileDialog { Filter = option.Filter ?? "", DefaultExt = option.DefaultExtension ?? "" };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickFolder(FilePickerOption option)
    {
        var dialog = new OpenFolderDialog { InitialDirectory = option.InitialDirectory ?? "" };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
