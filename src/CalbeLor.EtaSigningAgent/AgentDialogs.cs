/*
 * Builds two modal WinForms prompts on demand: one asks for a device registration key, the other
 * for a token PIN with an optional taxpayer number. Each prompt gets its window from CreateForm
 * (fixed size, centred, topmost) and its OK and Cancel buttons from AddButtons, which also wires
 * Enter and Esc and moves focus to the input field. Both public methods return null when the user
 * cancels or leaves the required field empty, so callers treat null as "do nothing".
 */
using System.Drawing;
using System.Windows.Forms;

namespace CalbeLor.EtaSigningAgent;

/// <summary>
/// Small modal prompts raised from the tray menu. Every dialog is topmost and taskbar-visible,
/// because the agent process is windowless and a hidden dialog looks exactly like a hang.
/// </summary>
internal static class AgentDialogs
{
    public static string? AskRegistrationKey()
    {
        using var form = CreateForm("Register this computer as a signing device", 560, 190);
        var help = new Label
        {
            Text = "Paste the registration key shown on the CalbeLor Signing devices page "
                + "(ETA → Signing devices). It starts with EGK1. and works once.",
            Location = new Point(12, 12),
            Size = new Size(520, 40),
        };
        var keyBox = new TextBox { Location = new Point(12, 58), Size = new Size(520, 23) };
        AddButtons(form, keyBox, top: 100);
        form.Controls.AddRange([help, keyBox]);
        // Pressing OK with blank or whitespace-only text counts the same as Cancel, and a real key
        // comes back with surrounding spaces removed.
        return form.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(keyBox.Text)
            ? keyBox.Text.Trim()
            : null;
    }

    /// <summary>
    /// Returns null on cancel or an empty PIN. Taxpayer is null when its box is left blank, which
    /// callers use to mean the default PIN.
    /// </summary>
    public static (string? Taxpayer, string Pin)? AskTokenPin(IReadOnlyCollection<string> detectedTaxpayers)
    {
        using var form = CreateForm("Set token PIN", 480, 230);
        var taxpayerLabel = new Label
        {
            Text = "Company tax registration number (leave empty when this computer has one token):",
            Location = new Point(12, 12),
            Size = new Size(440, 34),
        };
        var taxpayerBox = new ComboBox
        {
            Location = new Point(12, 48),
            Size = new Size(440, 23),
            DropDownStyle = ComboBoxStyle.DropDown,
        };
        foreach (var taxpayer in detectedTaxpayers)
        {
            taxpayerBox.Items.Add(taxpayer);
        }

        // A number is preselected only when exactly one taxpayer was detected; with none or
        // several the box starts empty.
        if (detectedTaxpayers.Count == 1)
        {
            taxpayerBox.SelectedIndex = 0;
        }

        var pinLabel = new Label
        {
            Text = "Token PIN (stored encrypted on this computer only):",
            Location = new Point(12, 84),
            Size = new Size(440, 20),
        };
        var pinBox = new TextBox
        {
            Location = new Point(12, 106),
            Size = new Size(440, 23),
            UseSystemPasswordChar = true,
        };
        AddButtons(form, pinBox, top: 145);
        form.Controls.AddRange([taxpayerLabel, taxpayerBox, pinLabel, pinBox]);

        // The PIN is checked only for emptiness and is returned untrimmed, so spaces typed into it
        // are kept, while the taxpayer text is trimmed.
        if (form.ShowDialog() != DialogResult.OK || string.IsNullOrEmpty(pinBox.Text))
        {
            return null;
        }

        return (string.IsNullOrWhiteSpace(taxpayerBox.Text) ? null : taxpayerBox.Text.Trim(), pinBox.Text);
    }

    /// <summary>
    /// Client size is the requested size minus 16 by 39. For example, 560 by 190 gives a 544 by 151
    /// client area, which AddButtons uses to place the buttons.
    /// </summary>
    private static Form CreateForm(string title, int width, int height) => new()
    {
        Text = title,
        ClientSize = new Size(width - 16, height - 39),
        FormBorderStyle = FormBorderStyle.FixedDialog,
        MaximizeBox = false,
        MinimizeBox = false,
        StartPosition = FormStartPosition.CenterScreen,
        TopMost = true,
        ShowInTaskbar = true,
    };

    /// <summary>
    /// With a 544-wide client area, OK sits at x=364 and Cancel at x=452. Both are 80 wide, which
    /// leaves a 12-pixel right margin. Focus is set in Shown because a control cannot take focus
    /// before its form is visible.
    /// </summary>
    private static void AddButtons(Form form, Control focus, int top)
    {
        var ok = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            Location = new Point(form.ClientSize.Width - 180, top),
            Size = new Size(80, 28),
        };
        var cancel = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            Location = new Point(form.ClientSize.Width - 92, top),
            Size = new Size(80, 28),
        };
        form.Controls.AddRange([ok, cancel]);
        // Enter triggers OK and Esc triggers Cancel, each closing the dialog with that button's
        // DialogResult.
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        form.Shown += (_, _) => focus.Focus();
    }
}
