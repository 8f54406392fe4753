using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace PantryDeskApp.Controls;

/// <summary>
/// Text box for a phone number: typed characters other than digits and the usual phone
/// punctuation are ignored. Looks like a plain TextBox.
/// </summary>
public sealed class PhoneTextBox : TextBox
{
    private const string AllowedPunctuation = "()-+. ";

    protected override Type StyleKeyOverride => typeof(TextBox);

    protected override void OnTextInput(TextInputEventArgs e)
    {
        if (e.Text is { Length: > 0 } text
            && !text.All(c => char.IsDigit(c) || AllowedPunctuation.Contains(c)))
        {
            e.Handled = true;
            return;
        }

        base.OnTextInput(e);
    }
}
