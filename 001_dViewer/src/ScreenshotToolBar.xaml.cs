/*
 * Toolbar shown with the partial screenshot dialog. Each button forwards to that dialog, while
 * XAML bindings resolve against the main window's view model.
 */
using System.Windows;
using System.Windows.Controls;

namespace d_Viewer;

public partial class ScreenshotToolBar : UserControl
{
	private PartialScreenshotDialog _partialScreenshotDialog;

	public ScreenshotToolBar(PartialScreenshotDialog partialScreenshotDialog, MainWindowViewModel mainModel)
	{
		InitializeComponent();
		base.DataContext = mainModel;
		_partialScreenshotDialog = partialScreenshotDialog;
	}

	private void CloseBtn_Click(object sender, RoutedEventArgs e)
	{
		// Marked handled so the click goes no further up the element tree before the dialog
		// closes.
		e.Handled = true;
		_partialScreenshotDialog.CloseFromScreenshotToolBar();
	}

	private void CustomBtn_Click(object sender, RoutedEventArgs e)
	{
		// A custom size only clears the three ratio buttons; the current rectangle stays as it is.
		B169.IsChecked = false;
		B43.IsChecked = false;
		B11.IsChecked = false;
	}

	private void B169_Click(object sender, RoutedEventArgs e)
	{
		// All three ratio buttons make this same call, passing no ratio.
		_partialScreenshotDialog.ApplyAspectRatioToExistingRect();
	}

	private void B43_Click(object sender, RoutedEventArgs e)
	{
		_partialScreenshotDialog.ApplyAspectRatioToExistingRect();
	}

	private void B11_Click(object sender, RoutedEventArgs e)
	{
		_partialScreenshotDialog.ApplyAspectRatioToExistingRect();
	}

	private void OkBtn_Click(object sender, RoutedEventArgs e)
	{
		_partialScreenshotDialog.Screenshot();
	}
}
