/*
 * Builds a modal dialog with one labelled text box per attribute of a sample block reference, then
 * on OK writes changed texts back to every reference in a stored id list. The constructor reads
 * tags and texts inside a transaction, naming each box after its tag and keeping the original text
 * in its Tag. OkClick uses that pair to find the box for each attribute and to skip values the
 * user left unchanged. AddButtons lays out OK and Cancel under the rows; BlockList reuses it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using acApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace TortaTo
{
    /// <summary>
    /// Dialog to edit the attributes of one block reference, or of many references of one block.
    /// </summary>
    public class AttrForm : Form
    {
        /// <summary>
        /// References updated on OK; the constructor's reference only supplies rows and initial
        /// values.
        /// </summary>
        private ObjectIdCollection ids;

        public AttrForm(BlockReference br) : this(new ObjectIdCollection { br.ObjectId }, br)
        {
        }

        /// <summary>
        /// Rows start 12 px down and step 28 px, so three attributes leave top at 96, buttons at
        /// 104 and a client height of 139.
        /// </summary>
        public AttrForm(ObjectIdCollection ids, BlockReference br)
        {
            this.ids = ids;
            Text = br.Name;
            int top = 12;
            using (Transaction tr = acApp.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId attId in br.AttributeCollection)
                {
                    AttributeReference att = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                    Controls.Add(new Label { Text = att.Tag, Left = 12, Top = top + 3, Width = 100 });
                    // Naming the box by tag lets Controls[tag] find it later; Tag keeps the text
                    // as first shown.
                    Controls.Add(new TextBox { Name = att.Tag, Text = att.TextString, Tag = att.TextString, Left = 120, Top = top, Width = 200 });
                    top += 28;
                }
                tr.Commit();
            }
            // Only OK runs OkClick, so Cancel closes without writing to the drawing.
            AddButtons(this, top).Click += OkClick;
        }

        internal static Button AddButtons(Form form, int top)
        {
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 164, Top = top + 8 };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 245, Top = top + 8 };
            form.Controls.Add(ok);
            form.Controls.Add(cancel);
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            form.ClientSize = new Size(332, top + 43);
            return ok;
        }

        /// <summary>
        /// An attribute is opened for write only when its box text differs from the original, so
        /// untouched values on other references keep their own texts.
        /// </summary>
        private void OkClick(object sender, EventArgs e)
        {
            using (Transaction tr = acApp.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    BlockReference blRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    foreach (ObjectId attId in blRef.AttributeCollection)
                    {
                        string tag = (tr.GetObject(attId, OpenMode.ForRead) as AttributeReference).Tag;
                        TextBox box = Controls[tag] as TextBox;
                        // Box is null when a reference has a tag the sample lacks.
                        if (box != null && box.Text != (string)box.Tag)
                        {
                            (tr.GetObject(attId, OpenMode.ForWrite) as AttributeReference).TextString = box.Text;
                        }
                    }
                }
                // Without Commit, disposing the transaction discards the writes.
                tr.Commit();
            }
        }
    }
}
