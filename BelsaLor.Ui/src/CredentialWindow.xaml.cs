namespace BelsaLor.App;

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
///     Asks for the gateway's feed credential and proves it works before anything can start using
///     it.
///     <para>
///         The window explains how to obtain the details, and checks them against the server
///         before saving anything. Saving never happens on a failed check - see
///         <c>CredentialSetup.TestAndSaveAsync</c>.
///     </para>
/// </summary>
public partial class CredentialWindow {
    /// <summary>
    ///     Whether a working credential was saved. Kept because <c>DialogResult</c> is not
    ///     readable once the window has closed.
    /// </summary>
    public Boolean Saved { get; private set; }

    public CredentialWindow() {
        InitializeComponent();

        // All wording comes from the current feed provider. Title and Intro go through Ui.T, but
        // the labels and hints are used as they are.
        var text = FeedProvider.Current.SignIn;

        Title = Ui.T(text.Title);

        Intro.Text = Ui.T(text.Intro);

        UserLabel.Text = text.UsernameLabel;
        PassLabel.Text = text.PasswordLabel;
        LinkLabel.Text = text.LinkLabel;
        Hint.Text      = text.CheckHint;

        // The username hint is optional, and an empty hint adds no row.
        if ( text.UsernameHint.Length > 0 ) {
            Steps.Children.Add(new TextBlock {
                Text         = text.UsernameHint,
                TextWrapping = TextWrapping.Wrap,
                FontSize     = 12,
                Opacity      = 0.75,
                Margin       = new Thickness(0, 0, 0, 8)
            });
        }

        Steps.Children.Add(new TextBlock {
            Text         = text.StepsHeading,
            TextWrapping = TextWrapping.Wrap,
            FontSize     = 12,
            FontWeight   = FontWeights.SemiBold,
            Margin       = new Thickness(0, 0, 0, 6)
        });

        for ( var i = 0; i < text.Steps.Count; i++ ) {
            Steps.Children.Add(new TextBlock {
                Text         = text.Steps[i],
                TextWrapping = TextWrapping.Wrap,
                FontSize     = 12,
                Opacity      = 0.8,
                Margin       = new Thickness(0, 0, 0, i == text.Steps.Count - 1 ? 0 : 3)
            });
        }

        var existing = VelranexFetcher.LoadCredentialRaw();

        // A stored credential fills in the username and link only. The password is always typed
        // again.
        if ( existing is not null ) {
            UserBox.Text = existing.Username;
            LinkBox.Text = existing.Url;
        }

        UserBox.Focus();
    }

    private void ShowPass_Changed(Object sender,
                                  RoutedEventArgs e) {
        // The password box and the plain text box swap the password when the toggle changes, so
        // whichever one is visible holds the current value.
        if ( ShowPass.IsChecked == true ) {
            PassPlain.Text          = PassBox.Password;
            PassPlain.Visibility    = Visibility.Visible;
            PassBox.Visibility      = Visibility.Collapsed;
            PassPlain.Focus();
            // The caret goes to the end of the text, so typing continues after what is already
            // there.
            PassPlain.CaretIndex = PassPlain.Text.Length;
        } else {
            PassBox.Password     = PassPlain.Text;
            PassBox.Visibility   = Visibility.Visible;
            PassPlain.Visibility = Visibility.Collapsed;
            PassBox.Focus();
        }
    }

    private String CurrentPassword => ShowPass.IsChecked == true
        ? PassPlain.Text
        : PassBox.Password;

    /// <summary>
    ///     Tests the pair against the server and saves it only on a proven result; on success the
    ///     window closes after a short pause so the confirmation can be read.
    /// </summary>
    private async void Test_Click(Object sender,
                                  RoutedEventArgs e) {
        // Test is disabled during the check so it cannot run twice at once. Every path except
        // success turns it back on.
        TestButton.IsEnabled = false;

        // A null result means the check is still running, which gets the neutral style.
        Show(null, "Checking with " + FeedProvider.Current.ServerName + "...");

        try {
            var result = await CredentialSetup.TestAndSaveAsync(
                UserBox.Text,
                CurrentPassword,
                LinkBox.Text
            );

            Show(result.Ok, result.Message);

            if ( result.Ok ) {
                Saved = true;

                // The pause lets the operator read the success message before the window closes.
                await Task.Delay(900);

                DialogResult = true;

                Close();

                return;
            }
        } catch (Exception ex) {
            Show(false, ex.Message);
        }

        TestButton.IsEnabled = true;
    }

    private void Show(Boolean? ok,
                      String message) {
        ResultText.Text             = message;
        ResultBox.Visibility = Visibility.Visible;

        // A true result is green and a false one is red. While pending, a busy message gets green
        // text and anything else gets grey.
        var (border, back, textColor) = ok switch {
            true => ("#107C10",
                     "#F1F8F1",
                     "#0B5A0B"),
            false => ("#C42B1C",
                      "#FDF3F2",
                      "#A02216"),
            _ => SettingsWindow.IsBusyText(message)
                ? ("#9E9E9E",
                   "#F3F3F3",
                   "#107C10")
                : ("#9E9E9E",
                   "#F3F3F3",
                   "#444444")
        };

        ResultBox.BorderBrush      = Brush(border);
        ResultBox.BorderThickness  = new Thickness(1);
        ResultBox.Background       = Brush(back);
        ResultText.Foreground      = Brush(textColor);
    }

    private static SolidColorBrush Brush(String hex) {
        return new SolidColorBrush(( Color ) ColorConverter.ConvertFromString(hex));
    }

    private void Cancel_Click(Object sender,
                              RoutedEventArgs e) { Close(); }
}
