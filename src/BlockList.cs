using System.Collections.Generic;
using System.Windows.Forms;

namespace TortaTo
{
    /// <summary>
    /// Dialog to pick one block among the names of the selected references.
    /// </summary>
    public class BlockList : Form
    {
        private ListBox list = new ListBox { Left = 12, Top = 12, Width = 308, Height = 160 };

        public string SelectedBlock
        {
            get { return (string)list.SelectedItem; }
        }

        public BlockList(List<string> names)
        {
            Text = "Select the block to edit";
            list.Items.AddRange(names.ToArray());
            list.SelectedIndex = 0;
            Controls.Add(list);
            AttrForm.AddButtons(this, 172);
        }
    }
}
