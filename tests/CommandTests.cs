/*
 * Runs the plug-in end to end through Host.Main with scripted console input and a sample drawing,
 * answering each dialog it opens with a queued action. A 50 ms Windows Forms timer, ticking inside
 * the modal dialog's message loop, picks a visible form not yet handled and applies the next
 * action, or closes it once the queue is empty. Run then checks that exactly one dialog was shown
 * per action. Entitled wraps a test in a registry flag, and assertions read the listing the host
 * prints after each command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using acApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace TortaTo.Tests
{
    public class CommandTests
    {
        private static string Run(string input, params Action<Form>[] dialogs)
        {
            Queue<Action<Form>> pending = new Queue<Action<Form>>(dialogs);
            List<Form> shown = new List<Form>();
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    // Recording forms in shown keeps a form that is still closing from being
                    // handled again on a later tick.
                    Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !shown.Contains(f));
                    if (form != null)
                    {
                        shown.Add(form);
                        (pending.Count > 0 ? pending.Dequeue() : f => f.Close())(form);
                    }
                };
                timer.Start();
                Console.SetIn(new StringReader(input));
                Console.SetOut(output);
                try
                {
                    // The plug-in path comes from AttrInsertCommand's assembly; the drawing path
                    // is relative to the test's working directory.
                    Host.Main(new[] { typeof(AttrInsertCommand).Assembly.Location, "../../../../stubs/sample.dwg" });
                }
                finally
                {
                    Console.SetOut(console);
                    shown.ForEach(f => f.Dispose());
                }
            }
            Assert.Equal(dialogs.Length, shown.Count);
            return output.ToString();
        }

        private static Action<Form> Edit(string tag, string value, bool ok = true)
        {
            return form =>
            {
                // Finds the box named after the tag, sets its text, then clicks OK or Cancel.
                form.Controls.Find(tag, true)[0].Text = value;
                (ok ? form.AcceptButton : form.CancelButton).PerformClick();
            };
        }

        private static void Entitled(Action test)
        {
            // Reset to 0 in finally even when the test fails, so later tests run without the flag.
            RegistryManager.SetRegistryKey("EntitlementChecked", 1);
            try
            {
                test();
            }
            finally
            {
                RegistryManager.SetRegistryKey("EntitlementChecked", 0);
            }
        }

        [Fact]
        public void WithoutEntitlementInsertShowsLoginMessageAndAddsNothing()
        {
            string title = null;
            // Only one dialog is expected; its title is recorded before closing it.
            string output = Run("OSBLOCKINSERT\nDOOR\n", form =>
            {
                title = form.Text;
                form.Close();
            });
            Assert.Equal("Attributor Error", title);
            Assert.DoesNotContain("NUMBER=", output);
        }

        [Fact]
        public void InsertFillsAttributesFromDialog()
        {
            Entitled(() =>
            {
                acApp.SetSystemVariable("ATTDIA", 0);
                // Expected trace: "door" matches DOOR and NUMBER becomes 12; GATE has no block and
                // opens no dialog; WINDOW's edit is cancelled, so it keeps casement. ATTDIA must
                // still be 0 afterwards.
                string output = Run("OSBLOCKINSERT\ndoor\nOSBLOCKINSERT\nGATE\nOSBLOCKINSERT\nWINDOW\n",
                    Edit("NUMBER", "12"), Edit("TYPE", "sash", false));
                Assert.Contains("Block \"GATE\" not found.", output);
                Assert.EndsWith("1 DOOR NUMBER=12 WIDTH=900\n2 WINDOW TYPE=casement\nCommand: ", output);
                Assert.Equal(0, acApp.GetSystemVariable("ATTDIA"));
            });
        }

        [Fact]
        public void AttEditChangesOnlyEditedValueOnReferencesOfChosenBlock()
        {
            Entitled(() =>
            {
                // Inserts give handles 1 to 3; the first OSATTEDIT selects all, accepts the first
                // dialog's default and sets WIDTH to 1000 on both DOOR references while their
                // NUMBERs stay distinct. The empty second selection opens no dialog.
                string output = Run("OSBLOCKINSERT\nDOOR\nOSBLOCKINSERT\nDOOR\nOSBLOCKINSERT\nWINDOW\nOSATTEDIT\n1 2 3\nOSATTEDIT\n\n",
                    Edit("NUMBER", "2"), Edit("NUMBER", "3"), Edit("TYPE", "sash"),
                    form => form.AcceptButton.PerformClick(), Edit("WIDTH", "1000"));
                Assert.EndsWith("1 DOOR NUMBER=2 WIDTH=1000\n2 DOOR NUMBER=3 WIDTH=1000\n3 WINDOW TYPE=sash\nCommand: Select objects: 1 DOOR NUMBER=2 WIDTH=1000\n2 DOOR NUMBER=3 WIDTH=1000\n3 WINDOW TYPE=sash\nCommand: ", output);
            });
        }
    }
}
