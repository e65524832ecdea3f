/*
 * Modal prompt that asks for one line of text. Present builds the window with a title,
 * instructions, default text and an optional validator, shows it modally, and returns the text or
 * null. The OK handler runs the validator before setting DialogResult, which closes the window.
 * ContentRendered focuses the input and selects all of it, so typing replaces the default.
 */
using System;
using System.Windows;

namespace Allevik.Client.Windows
{
  public partial class InputBoxDialog : Window
  {
    public static readonly DependencyProperty InstructionsProperty = DependencyProperty.Register(nameof(Instructions), typeof(string),  typeof(InputBoxDialog));
    public static readonly DependencyProperty ResultTextProperty   = DependencyProperty.Register(nameof(ResultText),   typeof(string),  typeof(InputBoxDialog));

    /// <summary>
    /// Optional check run on OK; it receives the whole dialog so it can read ResultText.
    /// </summary>
    private Func<InputBoxDialog,bool> IsResultValid;

    public string Instructions { get { return (string)GetValue(InstructionsProperty); } set { SetValue(InstructionsProperty, value); } }
    public string ResultText   { get { return (string)GetValue(ResultTextProperty);   } set { SetValue(ResultTextProperty,   value); } }

    public InputBoxDialog() => InitializeComponent();

    private void Window_ContentRendered(object sender, EventArgs e)
    {
      input.Focus();
      input.SelectAll();
    }

    private void OK(object sender, RoutedEventArgs e)
    {
      // A missing validator counts as valid. A false result leaves DialogResult unset, so the
      // window stays open for correction.
      if (IsResultValid?.Invoke(this) ?? true)
        this.DialogResult = true;
    }

    public static string Present(
      Window owner,   /* setting to null means that the dialog is independent, and will just use the screen as its Owner */
      string title,
      string instructions,
      string defaultResultText     = "",
      Func<InputBoxDialog,bool> isResultValid = null)
    {
      var inputBox = new InputBoxDialog
      {
        Instructions = instructions,
        IsResultValid = isResultValid,
        Owner = owner,
        ResultText = defaultResultText,
        Title = title,
        WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
      };

      // ShowDialog returns a nullable bool, and only an explicit true yields the text; cancelling
      // or closing the window returns null.
      return inputBox.ShowDialog() == true ? inputBox.ResultText : null;
    }
  }
}
