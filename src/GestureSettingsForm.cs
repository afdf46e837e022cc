/*
 * The gesture settings dialog behind the favourites dialog's "手势操作设置" button: one check box for
 * MenuStyles.GesturesEnabled (~ pressed during a canvas drag collects, a long ~ press organises).
 * OK saves it to settings.txt through MenuStyles; Cancel changes nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GHRadialDrawer
{
    internal class GestureSettingsForm : Form
    {
        /// <summary>
        /// Blocks until the dialog closes and then disposes it; callers need not read the result,
        /// because OnOkClicked has already applied the choice.
        /// </summary>
        public static void ShowSettingsDialog()
        {
            using (var form = new GestureSettingsForm())
                form.ShowDialog();
        }

        private CheckBox _chkGestures;

        public GestureSettingsForm()
        {
            Text = "手势操作设置";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(400, 110);
            ShowInTaskbar = false;

            // The box starts from the current MenuStyles.GesturesEnabled, so reopening the dialog
            // shows the last saved choice.
            _chkGestures = new CheckBox
            {
                Text = "启用手势（拖动电池时按 ~ 收集，长按 ~ 进入整理模式）",
                Location = new Point(12, 20),
                AutoSize = true,
                Checked = MenuStyles.GesturesEnabled,
            };
            Controls.Add(_chkGestures);

            var btnOk = new Button { Text = "确定", Location = new Point(184, 68), Size = new Size(100, 30) };
            // OK runs a handler instead of carrying a preset DialogResult, so the value is written
            // before the form closes.
            btnOk.Click += OnOkClicked;
            var btnCancel = new Button { Text = "取消", Location = new Point(288, 68), Size = new Size(100, 30) };
            // Cancel, and Escape through CancelButton, close the form without a handler, so
            // MenuStyles is never touched.
            btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        private void OnOkClicked(object sender, EventArgs e)
        {
            // This assignment is the only place the form writes the setting; it keeps no copy of
            // its own.
            MenuStyles.GesturesEnabled = _chkGestures.Checked;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
