/*
 * Shows a password prompt that gates writing coefficients to the sensor. Clicking OK, or pressing
 * Enter in the text box, compares the typed text with a six-digit code derived from today's date.
 * It then records the outcome in IsCorrected, reports it in a message box and closes the form.
 * Cancel closes the form with IsCorrected set to false.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace SensorPompage
{
    public class Avtorization : Form
    {
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Holds the date-plus-suffix text while the code is built, then the six-digit code from
        /// the latest GetCurrentPassword call.
        /// </summary>
        protected System.String currentPassword;

        /// <summary>
        /// Outcome of the prompt, exposed as a public field. It stays false unless OK was pressed
        /// with a matching code.
        /// </summary>
        public bool IsCorrected = false;

        #region Дизайнер (компоненты и инициализация)

        private System.Windows.Forms.Button CancelButton;
        private System.Windows.Forms.Button OKButton;
        private System.Windows.Forms.TextBox PasswordText;
        private System.Windows.Forms.Label EnterPasswordText;

        public Avtorization()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, System.EventArgs e)
        {
            // The expected code is recomputed on each attempt, so a code typed after local
            // midnight must match the new date.
            if (PasswordText.Text == GetCurrentPassword())
            {
                IsCorrected = true;
                System.Windows.Forms.MessageBox.Show(
                    "Пароль корректен.",
                    "Сообщение программы",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
            else
            {
                IsCorrected = false;
                System.Windows.Forms.MessageBox.Show(
                    "Пароль был введен неверно. Коэффициенты записаны не будут. Обратитесь к производителю.",
                    "Сообщение программы",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
            Close();
        }

        private void CancelButton_Click(object sender, System.EventArgs e)
        {
            IsCorrected = false;
            Close();
        }

        // Генерация динамического пароля на основе даты
        protected string GetCurrentPassword()
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                var now = System.DateTime.Now;
                var defPasswordPart = "<password-salt>";
                // ToShortDateString uses the current culture and local time, so both the hashed
                // text and the resulting code depend on them.
                currentPassword = now.ToShortDateString();
                currentPassword += defPasswordPart;

                var arr = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(currentPassword));
                // Reads the first four hash bytes as a big-endian unsigned integer, ranging from 0
                // to 4294967295.
                var num =
                    ((uint)arr[0] << 24) +
                    ((uint)arr[1] << 16) +
                    ((uint)arr[2] << 8) +
                    arr[3];

                // "d6" pads to at least six digits and Substring keeps the leading six: 1234567890
                // gives "123456", and 42 gives "000042".
                currentPassword = num.ToString("d6").Substring(0, 6);
                return currentPassword;
            }
        }

        private void Avtorization_Load(object sender, System.EventArgs e)
        {
            PasswordText.Focus();
        }

        private void Avtorization_Activated(object sender, System.EventArgs e)
        {
            PasswordText.Focus();
        }

        private void Avtorization_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == System.Windows.Forms.Keys.Return)
            {
                OKButton_Click(sender, e);
            }
        }

        private void PasswordText_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == System.Windows.Forms.Keys.Return)
            {
                // Enter in the text box submits the same way as clicking OK.
                OKButton_Click(sender, e);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.CancelButton = new System.Windows.Forms.Button();
            this.OKButton = new System.Windows.Forms.Button();
            this.PasswordText = new System.Windows.Forms.TextBox();
            this.EnterPasswordText = new System.Windows.Forms.Label();
            this.SuspendLayout();

            // CancelButton
            this.CancelButton.Location = new System.Drawing.Point(185, 138);
            this.CancelButton.Name = "CancelButton";
            this.CancelButton.Size = new System.Drawing.Size(95, 24);
            this.CancelButton.TabIndex = 0;
            this.CancelButton.Text = "Отмена";
            this.CancelButton.UseVisualStyleBackColor = true;
            this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);

            // OKButton
            this.OKButton.Location = new System.Drawing.Point(50, 138);
            this.OKButton.Name = "OKButton";
            this.OKButton.Size = new System.Drawing.Size(95, 24);
            this.OKButton.TabIndex = 1;
            this.OKButton.Text = "OK";
            this.OKButton.UseVisualStyleBackColor = true;
            this.OKButton.Click += new System.EventHandler(this.OKButton_Click);

            // PasswordText
            this.PasswordText.Location = new System.Drawing.Point(33, 99);
            this.PasswordText.Name = "PasswordText";
            this.PasswordText.Size = new System.Drawing.Size(164, 20);
            this.PasswordText.TabIndex = 2;
            this.PasswordText.KeyDown += new System.Windows.Forms.KeyEventHandler(this.PasswordText_KeyDown);

            // EnterPasswordText
            this.EnterPasswordText.Location = new System.Drawing.Point(30, 31);
            this.EnterPasswordText.Name = "EnterPasswordText";
            this.EnterPasswordText.Size = new System.Drawing.Size(235, 65);
            this.EnterPasswordText.TabIndex = 3;
            this.EnterPasswordText.Text = "Доступ к функции записи коэффициентов в память датчика ограничен. Обратитесь к производителю и запросите динамический пароль";

            // Avtorization
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(330, 184);
            this.Controls.Add(this.EnterPasswordText);
            this.Controls.Add(this.PasswordText);
            this.Controls.Add(this.OKButton);
            this.Controls.Add(this.CancelButton);
            this.Name = "Avtorization";
            this.Text = "Авторизация";
            this.Activated += new System.EventHandler(this.Avtorization_Activated);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Avtorization_KeyDown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
