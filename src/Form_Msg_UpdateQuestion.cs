using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelneNo
{
    /// <summary>
    /// The Yes/No question asked before a flash. ShowDialog returns DialogResult.Yes or DialogResult.No.
    /// </summary>
    public class Form_Msg_UpdateQuestion : Form
    {
        private Label label_Msg;
        private Button button_Yes;
        private Button button_No;

        public Form_Msg_UpdateQuestion(string message)
        {
            label_Msg = new Label();
            button_Yes = new Button();
            button_No = new Button();

            label_Msg.Font = new Font("Arial", 12f);
            label_Msg.Location = new Point(10, 10);
            label_Msg.Name = "label_Msg";
            label_Msg.Size = new Size(300, 60);
            label_Msg.Text = message;
            label_Msg.TextAlign = ContentAlignment.MiddleCenter;

            button_Yes.BackColor = Color.FromArgb(64, 64, 64);
            button_Yes.DialogResult = DialogResult.Yes;
            button_Yes.FlatStyle = FlatStyle.Flat;
            button_Yes.Font = new Font("Arial", 10f);
            button_Yes.Location = new Point(40, 80);
            button_Yes.Name = "button_Yes";
            button_Yes.Size = new Size(100, 32);
            button_Yes.Text = "Yes";

            button_No.BackColor = Color.FromArgb(64, 64, 64);
            button_No.DialogResult = DialogResult.No;
            button_No.FlatStyle = FlatStyle.Flat;
            button_No.Font = new Font("Arial", 10f);
            button_No.Location = new Point(180, 80);
            button_No.Name = "button_No";
            button_No.Size = new Size(100, 32);
            button_No.Text = "No";

            AcceptButton = button_Yes;
            CancelButton = button_No;
            BackColor = Color.Black;
            ForeColor = Color.White;
            ClientSize = new Size(320, 124);
            Controls.Add(label_Msg);
            Controls.Add(button_Yes);
            Controls.Add(button_No);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "Form_Msg_UpdateQuestion";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Update";
        }
    }
}
