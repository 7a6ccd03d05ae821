/*
 * Builds a settings window whose controls stay disabled until the text in passwordBox passes
 * CommToService.checkPassword. A passing check enables the kind list, entry list and apply button,
 * calls CommToService.hello, and selects the first kind, which fills entryList through
 * CommToService.getList. Each row keeps its inf string and index in its Tag, and applySelected
 * turns them back into an inf code and an int for CommToService.setConfig.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IviClientUi
{
    /// <summary>
    /// Main settings screen: the service's password unlocks the list of each kind's entries, and
    /// the selected entry can be applied.
    /// </summary>
    public class SettingForm : Form
    {
        private readonly TextBox passwordBox = new TextBox { UseSystemPasswordChar = true, Bounds = new Rectangle(120, 20, 240, 23) };
        private readonly ComboBox kindBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(120, 60, 240, 23), Enabled = false };
        private readonly ListView entryList = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            Bounds = new Rectangle(20, 95, 440, 220),
            Enabled = false
        };
        private readonly Button applyButton = new Button { Text = "適用", Bounds = new Rectangle(360, 325, 100, 28), Enabled = false };

        public SettingForm()
        {
            Text = "設定";
            ClientSize = new Size(480, 370);
            Button okButton = new Button { Text = "OK", Bounds = new Rectangle(370, 18, 90, 28) };
            okButton.Click += (sender, e) => unlock();
            // The order matters: unlock selects index 0, so WLAN is the kind listed first.
            kindBox.Items.AddRange(new object[] { "WLAN", "AppInstall", "Proxy", "VPN" });
            kindBox.SelectedIndexChanged += (sender, e) => loadList();
            entryList.Columns.Add("タイトル", 260);
            entryList.Columns.Add("日時", 170);
            applyButton.Click += (sender, e) => applySelected();
            Controls.AddRange(new Control[]
            {
                new Label { Text = "パスワード", Location = new Point(20, 23), AutoSize = true }, passwordBox, okButton,
                new Label { Text = "種類", Location = new Point(20, 63), AutoSize = true }, kindBox, entryList, applyButton
            });
        }

        private void unlock()
        {
            // A result of 0 unlocks and -2 means the service didn't answer; every other value is
            // reported as a wrong password.
            switch (CommToService.checkPassword(passwordBox.Text))
            {
                case 0:
                    kindBox.Enabled = entryList.Enabled = applyButton.Enabled = true;
                    CommToService.hello();
                    // Setting SelectedIndex fires SelectedIndexChanged, which runs loadList; if it
                    // is already 0 from an earlier unlock, no event fires and the list isn't
                    // reloaded.
                    kindBox.SelectedIndex = 0;
                    break;
                case -2:
                    MessageBox.Show("サービスから応答がありません。", Text);
                    break;
                default:
                    MessageBox.Show("パスワードが正しくありません。", Text);
                    break;
            }
        }

        private void loadList()
        {
            // Cleared first so rows of the previously selected kind don't remain.
            entryList.Items.Clear();
            // The selected kind's name is mapped to its inf code, cast to uint, and getList is
            // given addEntry as the callback that adds rows.
            CommToService.getList(addEntry, (uint)CommToService.getInfCode((string)kindBox.SelectedItem));
        }

        private void addEntry(string aInf, string aTitle, string aDateTime, string aIndex)
        {
            // Only title and date are shown; the inf name and index go into Tag as a two-string
            // array that applySelected reads back.
            entryList.Items.Add(new ListViewItem(new[] { aTitle, aDateTime }) { Tag = new[] { aInf, aIndex } });
        }

        private void applySelected()
        {
            if (entryList.SelectedItems.Count == 0)
            {
                return;
            }
            string[] entry = (string[])entryList.SelectedItems[0].Tag;
            // int.Parse throws FormatException on a non-numeric index; a setConfig result of 0
            // counts as success.
            bool set = CommToService.setConfig(CommToService.getInfCode(entry[0]), int.Parse(entry[1])) == 0;
            MessageBox.Show(set ? "設定しました。" : "設定に失敗しました。", Text);
        }
    }
}
