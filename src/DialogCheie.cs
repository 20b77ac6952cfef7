/*
 * Shows a modal WinForms form with a masked text box where the user pastes the key or connector
 * link, and returns the trimmed text. It returns null when the user cancels, closes the form or
 * saves an empty box.
 */
using System.Windows.Forms;

namespace BriveTro.Revit;

/// <summary>Fereastra WinForms în care omul lipește cheia sau tot linkul conectorului;
/// TextBox-ul WinForms primește lipirea din clipboard obișnuit.</summary>
internal static class DialogCheie
{
    /// <summary>
    /// existenta is used only for its Length, to pick the label text, so it must not be null.
    /// </summary>
    public static string? Cere(string existenta)
    {
        using var f = new System.Windows.Forms.Form
        {
            Text = "Brivetro — conectare",
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen,
            MinimizeBox = false, MaximizeBox = false,
            ClientSize = new System.Drawing.Size(520, 150),
            Font = new System.Drawing.Font("Segoe UI", 9F),
        };
        var eticheta = new System.Windows.Forms.Label
        {
            Text = "Lipește cheia Brivetro (mx_…) sau tot linkul conectorului, din " +
                   "cont.brivetro.ro > Cont.\n" + (existenta.Length > 0
                       ? "Există deja o cheie salvată; una nouă o înlocuiește."
                       : "Cheia se păstrează în Windows, nu în proiect."),
            Left = 12, Top = 10, Width = 496, Height = 40,
        };
        // The text box masks the pasted key with the system password character.
        var caseta = new System.Windows.Forms.TextBox { Left = 12, Top = 56, Width = 496, UseSystemPasswordChar = true };
        var salveaza = new System.Windows.Forms.Button
            { Text = "Salvează", Left = 332, Top = 104, Width = 84, DialogResult = DialogResult.OK };
        var renunta = new System.Windows.Forms.Button
            { Text = "Renunță", Left = 424, Top = 104, Width = 84, DialogResult = DialogResult.Cancel };
        f.Controls.AddRange(new System.Windows.Forms.Control[] { eticheta, caseta, salveaza, renunta });
        // Enter acts as Salvează and Esc as Renunță; each button's DialogResult closes the form
        // with that result.
        f.AcceptButton = salveaza;
        f.CancelButton = renunta;
        // Whitespace-only input gives null, the same as Renunță, so the caller treats it as
        // cancelled.
        return f.ShowDialog() == DialogResult.OK && caseta.Text.Trim().Length > 0
            ? caseta.Text.Trim() : null;
    }
}
