using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace OrbitaBell
{
    public class PairingSetupForm : Form
    {
        private readonly TextBox _codeBox;
        private readonly Label _statusLabel;

        public PairingSetupForm(string serverUrl)
        {
            this.Text = "Орбита-звонок: привязка к Орбите";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(480, 210);

            var infoLabel = new Label
            {
                Text = "Адрес Орбиты: " + serverUrl + "\nВведите код привязки из Орбиты:",
                Location = new Point(20, 20),
                Size = new Size(440, 50)
            };
            _codeBox = new TextBox { Location = new Point(20, 80), Size = new Size(300, 24) };
            var pairButton = new Button { Text = "Привязать", Location = new Point(340, 78), Size = new Size(120, 28) };
            pairButton.Click += PairButton_Click;
            _statusLabel = new Label { Location = new Point(20, 125), Size = new Size(440, 60) };

            this.Controls.AddRange(new Control[] { infoLabel, _codeBox, pairButton, _statusLabel });
            this.AcceptButton = pairButton;
        }

        private void PairButton_Click(object sender, EventArgs e)
        {
            string code = _codeBox.Text.Trim();
            if (code.Length == 0)
            {
                _statusLabel.Text = "Нужен код привязки: возьмите его в Орбите.";
                return;
            }
            Directory.CreateDirectory(Program.ProgramDataDir);
            File.WriteAllText(Path.Combine(Program.ProgramDataDir, "pending_pair.json"), "{\"code\": \"" + code + "\"}", Encoding.UTF8);
            _statusLabel.Text = "Код сохранён. Служба Орбита-звонка сама завершит привязку, окно можно закрыть.";
        }
    }
}
