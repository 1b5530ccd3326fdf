/*
 * Modal dialog that shows the current and latest version and records the user's choice in Result.
 * Update now sets DialogResult to true, while Later and Don't ask again both set it to false, so
 * callers must read Result to tell those two apart.
 */
using System.Windows;
using System.Windows.Controls;

namespace ResonanceCloudBridge.Pages
{
	/// <summary>
	/// Interaktionslogik für UpdatePrompt.xaml
	/// </summary>
	public partial class UpdatePrompt : Window
	{
		public UpdatePromptResult Result { get; private set; }

		public UpdatePrompt(string current, string latest)
		{
			InitializeComponent();

			// The whole message string is the DataContext; with current "1.0" and latest "1.1" it
			// reads "A new version (1.1) is available (current: 1.0).\nInstall now?".
			DataContext = $"A new version ({latest}) is available (current: {current}).\nInstall now?";
		}

		private void OnDontAskAgain(object sender, RoutedEventArgs e)
		{
			Result = UpdatePromptResult.DontAskAgain;
			DialogResult = false;
		}

		private void OnLater(object sender, RoutedEventArgs e)
		{
			Result = UpdatePromptResult.Later;
			DialogResult = false;
		}

		private void OnUpdateNow(object sender, RoutedEventArgs e)
		{
			Result = UpdatePromptResult.UpdateNow;
			DialogResult = true;
		}

		protected override void OnClosed(EventArgs e)
		{
			// Closing without a button leaves Result at None; it becomes Later here, so callers
			// never see None once the window has closed.
			if (Result == UpdatePromptResult.None)
				Result = UpdatePromptResult.Later;
			base.OnClosed(e);
		}
	}
}
