/*
 * Forwards window-level events to the WizardViewModel held in DataContext: Win32 device-change
 * messages, file drag and drop, and close requests. The view model makes every decision. The
 * window only sets the drag effect, cancels closing when the view model asks, and stops the view
 * model's watching after the window has closed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using DboCertSetup.App.ViewModels;

namespace DboCertSetup.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Id of the Win32 WM_DEVICECHANGE message; the hook reacts to any such message without looking
    /// at wParam.
    /// </summary>
    private const int WmDeviceChange = 0x0219;

    public MainWindow() => InitializeComponent();

    /// <summary>
    /// Assumes DataContext already holds a WizardViewModel when any handler runs.
    /// </summary>
    private WizardViewModel Vm => (WizardViewModel)DataContext;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // A token plugged in or out is seen at once, not only at the next poll.
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmDeviceChange)
        {
            Vm.NotifyTokenMayHaveChanged();
        }

        // Returning zero without setting handled lets WPF process the message as usual.
        return IntPtr.Zero;
    }

    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        OnFileDrag(e);
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        OnFileDrag(e);
    }

    private void OnFileDrag(DragEventArgs e)
    {
        var hasFile = e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effects = hasFile ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        Vm.DropOver = hasFile;
    }

    protected override void OnDragLeave(DragEventArgs e)
    {
        base.OnDragLeave(e);
        Vm.DropOver = false;
    }

    protected override async void OnDrop(DragEventArgs e)
    {
        base.OnDrop(e);
        Vm.DropOver = false;
        // Only the first of several dropped files is passed on; an empty or non-file drop does
        // nothing.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files)
        {
            await Vm.HandleDroppedFileAsync(files[0]);
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A running root or national CA install holds the window open.
        if (Vm.BlockWindowClose)
        {
            e.Cancel = true;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        Vm.StopWatching();
        base.OnClosed(e);
    }
}
