/*
 * Builds modal question windows with yes, no and cancel buttons; the two subclasses only supply
 * the title, the question and the button captions. Each button carries its own DialogResult, so a
 * dialog shown with ShowDialog closes with Yes, No or Cancel. Escape maps to Cancel and Enter maps
 * to Yes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VelvoRo
{
    /// <summary>
    /// A question with Ja (Yes), Nein (No) and Abbrechen (Cancel); Escape answers Cancel.
    /// </summary>
    public class ChoiceDialog : Form
    {
        public ChoiceDialog(string title, string question, string yes, string no)
        {
            Text = title; Width = 560; Height = 220; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false; ShowInTaskbar = false;
            var text = new Label { Text = question, Dock = DockStyle.Fill, Padding = new Padding(12), AccessibleName = question };
            // RightToLeft flow puts the first-added button at the right edge, so from left to
            // right the buttons read Yes, No, Cancel.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            var cancel = new Button { Text = "Abbrechen", AutoSize = true, DialogResult = DialogResult.Cancel };
            var noButton = new Button { Text = no, AutoSize = true, DialogResult = DialogResult.No };
            var yesButton = new Button { Text = yes, AutoSize = true, DialogResult = DialogResult.Yes };
            buttons.Controls.AddRange(new Control[] { cancel, noButton, yesButton });
            // The Fill label is added before the Bottom panel, so docking gives the panel its
            // strip first and the label fills the rest.
            Controls.Add(text); Controls.Add(buttons);
            CancelButton = cancel; AcceptButton = yesButton;
        }
    }

    public sealed class ExitDialog : ChoiceDialog
    {
        public ExitDialog() : base("BelbeTra-Chat – Beenden", "BelbeTra-Chat beenden? Mit Nein läuft der Chat im Infobereich weiter und bleibt erreichbar.", "&Ja, beenden", "&Nein, in den Infobereich") { }
    }

    public sealed class TrustDialog : ChoiceDialog
    {
        public TrustDialog(string name, string address) : base("BelbeTra-Chat – Teilnehmer bestätigen", name + " (" + address + ") möchte sich verbinden. Diesem Teilnehmer dauerhaft vertrauen?", "&Ja, vertrauen", "&Nein, ablehnen") { }
    }
}
