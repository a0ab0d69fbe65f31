using System.Windows;

namespace App.Licensing;

/// <summary>
/// Asks for an activation code or starts the trial. DialogResult is true once the server has
/// issued a lease and it is stored; Quit (or closing) leaves it false.
/// </summary>
public partial class ActivationWindow : Window
{
    public ActivationWindow(string? reason)
    {
        InitializeComponent();
        MessageText.Text = reason ?? "";
        CodeBox.Focus();
    }

    private void Activate_Click(object sender, RoutedEventArgs e) => Run(LicenseClient.ActivateAsync(CodeBox.Text));

    private void Trial_Click(object sender, RoutedEventArgs e) => Run(LicenseClient.TrialActivateAsync());

    private async void Run(Task<(ActivationResult, string)> call)
    {
        ActivateButton.IsEnabled = TrialButton.IsEnabled = false;
        MessageText.Text = "Contacting the license server…";
        var (result, message) = await call;
        if (result == ActivationResult.Success)
        {
            DialogResult = true;
            return;
        }
        MessageText.Text = message;
        ActivateButton.IsEnabled = TrialButton.IsEnabled = true;
    }
}
