/*
 * Defines two AutoCAD commands that first pass an entitlement check and then open an attribute
 * dialog (AttrForm) on block references. OSBLOCKINSERT asks for a block name and runs the built-in
 * -INSERT with attribute prompting switched off. It finds the new reference by comparing the
 * drawing's last entity before and after the insert. OSATTEDIT takes the pick-first set or a
 * filtered selection, narrows it to one block name, and hands one or several references to the
 * dialog. The entitlement check asks an online web service and records success in the registry
 * through RegistryManager, so later runs skip the network.
 */
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using acApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using System.Collections.Generic;

namespace TortaTo
{
    /// <summary>
    /// Commands to insert blocks and edit their attributes.
    /// </summary>
    public class AttrInsertCommand : IExtensionApplication
    {
        static bool configured = false;
        public void Initialize()
        {
        }

        public void Terminate()
        {
        }

        [CommandMethod("OSBLOCKINSERT")]
        public static void AcdcInsert()
        {
            // Both commands start with this check; a false result has already shown its own
            // message box, so the command just ends.
            if (!CheckEntitlement())
            {
                return;
            }

            Document docCur = acApp.DocumentManager.MdiActiveDocument;

            PromptStringOptions pso = new PromptStringOptions("\nEnter the block to insert: ");

            Database db = docCur.Database;

            // With spaces disallowed, pressing Space ends the input like Enter, so a block name
            // containing spaces can't be typed here.
            pso.AllowSpaces = false;

            string blockName = docCur.Editor.GetString(pso).StringResult;

            // An empty result, for example when the user just presses Enter, leaves nothing to
            // insert.
            if (blockName == null || blockName.Equals(""))
            {
                return;
            }

            // The last entity is sampled before and after the insert; if -INSERT adds no entity,
            // the two ids stay equal and the dialog is skipped.
            ObjectId entId = Autodesk.AutoCAD.Internal.Utils.EntLast();

            InsertBlockCmd(blockName);

            ObjectId entIdAfter = Autodesk.AutoCAD.Internal.Utils.EntLast();

            if (entIdAfter == entId)
            {
                return;
            }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The entity added last is taken to be the reference that -INSERT just created;
                // the transaction is committed after the modal dialog closes rather than only
                // disposed, which would abort it.
                BlockReference br = tr.GetObject(entIdAfter, OpenMode.ForRead) as BlockReference;
                acApp.ShowModalDialog(null, new AttrForm(br), true);
                tr.Commit();
            }
        }

        [CommandMethod("OSATTEDIT", CommandFlags.UsePickSet)]
        public static void AcdcAttrEdit()
        {
            if (!CheckEntitlement())
            {
                return;
            }

            Document docCur = acApp.DocumentManager.MdiActiveDocument;

            Database db = docCur.Database;

            // The lock and the transaction span the selection and every dialog opened below; the
            // transaction is committed at the end even when nothing was selected.
            using (DocumentLock docLock = docCur.LockDocument())
            {
                using (Transaction transaction = db.TransactionManager.StartTransaction())
                {
                    // A pick-first set, allowed by UsePickSet, is used as it is; only without one
                    // is the user prompted, with a filter on DXF group 0 so only INSERT entities
                    // can be picked.
                    PromptSelectionResult prompt = docCur.Editor.SelectImplied();
                    if (prompt.Status != PromptStatus.OK)
                    {
                        PromptSelectionOptions pso = new PromptSelectionOptions();
                        pso.SingleOnly = false;
                        TypedValue[] tvs = new TypedValue[1];
                        tvs.SetValue(new TypedValue((int)DxfCode.Start, "INSERT"), 0);
                        SelectionFilter filter = new SelectionFilter(tvs);
                        prompt = docCur.Editor.GetSelection(pso, filter);
                    }
                    if (prompt.Status == PromptStatus.OK)
                    {
                        SelectionSet entitySelection = prompt.Value;

                        ObjectIdCollection ids = new ObjectIdCollection();
                        foreach (SelectedObject so in entitySelection)
                        {
                            // Pick-first sets are not filtered, so each object is opened and only
                            // block references are kept.
                            if (transaction.GetObject(so.ObjectId, OpenMode.ForRead) is BlockReference)
                            {
                                ids.Add(so.ObjectId);
                            }
                        }

                        // A single reference opens the single-reference form.
                        if (ids.Count == 1)
                        {
                            BlockReference blRef = transaction.GetObject(ids[0], OpenMode.ForRead) as BlockReference;
                            acApp.ShowModalDialog(null, new AttrForm(blRef), true);
                        }
                        else if (ids.Count > 0)
                        {
                            // Distinct block names are gathered in selection order; picks of A, A,
                            // B give [A, B].
                            List<string> names = new List<string>();
                            foreach (ObjectId id in ids)
                            {
                                BlockReference blRef = transaction.GetObject(id, OpenMode.ForRead) as BlockReference;
                                if (names.IndexOf(blRef.Name) == -1)
                                {
                                    names.Add(blRef.Name);
                                }
                            }
                            // With mixed names the user picks one name in BlockList and the
                            // selection is cut to references of that name: from A, A, B, choosing
                            // A leaves two ids and the multi-reference form, choosing B leaves one
                            // and the single form. Any result other than OK opens no form.
                            if (names.Count > 1)
                            {
                                BlockList blockList = new BlockList(names);
                                if (acApp.ShowModalDialog(null, blockList, true) == DialogResult.OK)
                                {
                                    ObjectIdCollection newIds = new ObjectIdCollection();
                                    foreach (ObjectId id in ids)
                                    {
                                        BlockReference blRef = transaction.GetObject(id, OpenMode.ForRead) as BlockReference;
                                        if (blockList.SelectedBlock == blRef.Name)
                                        {
                                            newIds.Add(id);
                                        }
                                    }
                                    ids = newIds;
                                    if (ids.Count == 1)
                                    {
                                        acApp.ShowModalDialog(null, new AttrForm(transaction.GetObject(ids[0], OpenMode.ForRead) as BlockReference), true);
                                    }
                                    else
                                    {
                                        // The multi-reference form receives every kept id together
                                        // with the first reference.
                                        acApp.ShowModalDialog(null, new AttrForm(ids, transaction.GetObject(ids[0], OpenMode.ForRead) as BlockReference), true);
                                    }
                                }
                            }
                            else
                            {
                                // All references share one name, so they go straight to the
                                // multi-reference form.
                                acApp.ShowModalDialog(null, new AttrForm(ids, transaction.GetObject(ids[0], OpenMode.ForRead) as BlockReference), true);
                            }
                        }
                    }
                    transaction.Commit();
                }
            }
        }
        
        private static BlockReference InsertBlock(string blockName)
        {
            Database db = acApp.DocumentManager.MdiActiveDocument.Database;
            string blockPath = HostApplicationServices.Current.FindFile(blockName + ".dwg", db, FindFileHint.Default);

            using (Database sourceDb = new Database(false, true))
            {
                sourceDb.ReadDwgFile(blockPath, FileOpenMode.OpenForReadAndAllShare, true, "");

                db.Insert(blockName, sourceDb, true);
            }
            return null;
        }

        private static void InsertBlockCmd(string blockName)
        {
            Document docCur = acApp.DocumentManager.MdiActiveDocument;

            // ATTDIA and ATTREQ are saved and set to 0 so -INSERT neither opens the attribute
            // dialog nor prompts for attribute values; the finally block restores the user's
            // settings even if the command throws.
            object attdia = acApp.GetSystemVariable("ATTDIA");
            object attreq = acApp.GetSystemVariable("ATTREQ");
            acApp.SetSystemVariable("ATTDIA", 0);
            acApp.SetSystemVariable("ATTREQ", 0);
            try
            {
                // The _. prefix runs the built-in command by its English name, even if it is
                // localized or redefined.
                docCur.Editor.Command("_.-INSERT", blockName);
            }
            finally
            {
                acApp.SetSystemVariable("ATTDIA", attdia);
                acApp.SetSystemVariable("ATTREQ", attreq);
            }
        }


        #region Entitlement Code
        /// <summary>
        /// Shape of the XML reply; RestSharp fills the properties by matching element names.
        /// </summary>
        private class EntitlementResult
        {
            public string UserId { get; set; }
            public string AppId { get; set; }
            public bool IsValid { get; set; }
            public string Message { get; set; }
        }

        private static bool CheckEntitlement()
        {
            string appId = "<APP_ID>";

            // A registry flag left by an earlier successful check makes this return true without
            // any network request.
            if (OfflineEntitlement())
            {
                return true;
            }

            // ONLINEUSERID holds the signed-in user's id and is empty when nobody is signed in.
            string userId = (string)acApp.GetSystemVariable("ONLINEUSERID");

            if (userId.Equals(""))
            {
                MessageBox.Show("No login detected, please login to your Autodesk account.", "Attributor Error",
                     MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // Initialize the client
            var client =
                new RestSharp.RestClient(Uri.EscapeUriString(
                    "https://apps.autodesk.com"));

            // Prepare the request 
            var request = new RestSharp.RestRequest("webservices/checkentitlement", RestSharp.Method.GET);
            // The user and app ids are sent as parameters of a GET request, and the XML reply is
            // read into EntitlementResult.
            request.RequestFormat = RestSharp.DataFormat.Xml;
            request.AddParameter("userid", Uri.EscapeUriString(userId));
            request.AddParameter("appid", Uri.EscapeUriString(appId));

            // Submit the request
            var queryResult = client.Execute<EntitlementResult>(request);

            // ErrorException is set on transport or deserialization failure, which is reported
            // separately from a reply that denies entitlement.
            if (queryResult.ErrorException != null)
            {
                MessageBox.Show("Error contacting entitlement api", "Attributor Error", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }
            // A missing body and IsValid false both count as not entitled; success is recorded so
            // later calls skip the request.
            if (queryResult.Data != null && queryResult.Data.IsValid)
            {
                SaveEntitlement();
                return true;
            }
            MessageBox.Show(
                "Your Autodesk account currently does not have permission to use this app. Please download the current version from the Autodesk App Store.");
            return false;
        }

        private static void SaveEntitlement()
        {
            // Stored as the int 1; OfflineEntitlement reads it back with an int cast and treats
            // any nonzero value as entitled.
            RegistryManager.SetRegistryKey("EntitlementChecked", 1);
        }

        private static bool OfflineEntitlement()
        {
            // A missing key yields the default 0, meaning no successful check has been recorded
            // yet.
            return ((int)RegistryManager.GetRegistryKey("EntitlementChecked", 0) != 0);
        }
        #endregion
    }
}
