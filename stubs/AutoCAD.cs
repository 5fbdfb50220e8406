// Stands in for AutoCAD's .NET API: only the members that the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum CommandFlags
    {
        UsePickSet = 2
    }

    public class CommandMethodAttribute : Attribute
    {
        public string GlobalName;

        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        /// <summary>
        /// The flags are dropped, whereas AutoCAD's attribute keeps them in its Flags property.
        /// </summary>
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(globalName)
        {
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Application
    {
        public static DocumentCollection DocumentManager = new DocumentCollection();
        private static Dictionary<string, object> variables = new Dictionary<string, object>
        {
            { "ATTDIA", 1 }, { "ATTREQ", 1 }, { "ONLINEUSERID", "" }
        };

        public static object GetSystemVariable(string name)
        {
            return variables[name];
        }

        public static void SetSystemVariable(string name, object value)
        {
            variables[name] = value;
        }

        /// <summary>
        /// Size and position are never persisted here, whatever the flag says.
        /// </summary>
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.IWin32Window owner, System.Windows.Forms.Form formToShowModal, bool persistSizeAndPosition)
        {
            return formToShowModal.ShowDialog(owner);
        }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument;
    }

    public class Document
    {
        public Database Database;
        public EditorInput.Editor Editor;

        public Document(Database database)
        {
            Database = database;
            Editor = new EditorInput.Editor(database);
        }

        /// <summary>
        /// No lock is taken; the returned object's Dispose does nothing.
        /// </summary>
        public DocumentLock LockDocument()
        {
            return new DocumentLock();
        }
    }

    public class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }
    public enum FileOpenMode { OpenForReadAndAllShare }
    public enum FindFileHint { Default }
    public enum DxfCode { Start }

    public class HostApplicationServices
    {
        public static HostApplicationServices Current = new HostApplicationServices();

        /// <summary>
        /// Only the path as given, relative to the working directory, is checked; database and hint
        /// are ignored, unlike AutoCAD's search of its support paths.
        /// </summary>
        public string FindFile(string fileName, Database database, FindFileHint hint)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException(fileName);
            }
            return Path.GetFullPath(fileName);
        }
    }

    public class Database : IDisposable
    {
        internal Dictionary<string, List<string[]>> Blocks = new Dictionary<string, List<string[]>>();
        internal List<ObjectId> ModelSpace = new List<ObjectId>();
        internal int LastHandle;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
        }

        public TransactionManager TransactionManager = new TransactionManager();

        /// <summary>
        /// Reads a text file of "BLOCK TAG [value]" lines, not a DWG; repeated block names append
        /// attributes, and the mode, conversion flag and password are ignored.
        /// </summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            foreach (string line in File.ReadAllLines(fileName))
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 3);
                if (parts.Length > 1)
                {
                    if (!Blocks.ContainsKey(parts[0]))
                    {
                        Blocks[parts[0]] = new List<string[]>();
                    }
                    Blocks[parts[0]].Add(new[] { parts[1], parts.Length > 2 ? parts[2] : "" });
                }
            }
        }

        /// <summary>
        /// Copies every source block, overwriting same names and ignoring blockName, where AutoCAD
        /// makes one block named blockName and returns its id.
        /// </summary>
        public void Insert(string blockName, Database source, bool preserveSourceDatabase)
        {
            foreach (KeyValuePair<string, List<string[]>> block in source.Blocks)
            {
                Blocks[block.Key] = block.Value;
            }
        }

        public void Dispose()
        {
        }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction()
        {
            return new Transaction();
        }
    }

    public class Transaction : IDisposable
    {
        /// <summary>
        /// Nothing is tracked per transaction: Commit and Dispose do nothing, so changes stay even
        /// without Commit, unlike AutoCAD, which rolls them back.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            id.Object.IsWriteEnabled = mode == OpenMode.ForWrite;
            return id.Object;
        }

        public void Commit()
        {
        }

        public void Dispose()
        {
        }
    }

    public class ObjectId
    {
        internal DBObject Object;
    }

    public class ObjectIdCollection : List<ObjectId>
    {
    }

    public class AttributeCollection : List<ObjectId>
    {
    }

    public class DBObject
    {
        internal bool IsWriteEnabled;
        public ObjectId ObjectId;

        internal DBObject()
        {
            ObjectId = new ObjectId { Object = this };
        }
    }

    public class BlockReference : DBObject
    {
        internal string Handle;
        public string Name;
        public AttributeCollection AttributeCollection = new AttributeCollection();

        internal BlockReference(string name, string handle)
        {
            Name = name;
            Handle = handle;
        }
    }

    public class AttributeReference : DBObject
    {
        private string text;
        public string Tag;

        public string TextString
        {
            get { return text; }
            set
            {
                if (!IsWriteEnabled)
                {
                    throw new InvalidOperationException("eNotOpenForWrite");
                }
                text = value;
            }
        }

        internal AttributeReference(string tag, string value)
        {
            Tag = tag;
            text = value;
        }
    }

    public class TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, Error, Cancel }

    public class PromptStringOptions
    {
        public string Message;
        public bool AllowSpaces;

        public PromptStringOptions(string message)
        {
            Message = message;
        }
    }

    public class PromptResult
    {
        public PromptStatus Status;
        public string StringResult;
    }

    public class PromptSelectionOptions
    {
        public bool SingleOnly;
    }

    public class SelectionFilter
    {
        public SelectionFilter(TypedValue[] value)
        {
        }
    }

    public class SelectedObject
    {
        public ObjectId ObjectId;
    }

    public class SelectionSet : List<SelectedObject>
    {
    }

    public class PromptSelectionResult
    {
        public PromptStatus Status;
        public SelectionSet Value;
    }

    public class Editor
    {
        private Database db;

        internal Editor(Database database)
        {
            db = database;
        }

        /// <summary>
        /// AllowSpaces is ignored; the whole line is returned, and end of input gives Cancel.
        /// </summary>
        public PromptResult GetString(PromptStringOptions options)
        {
            Console.Write(options.Message);
            string line = Console.ReadLine();
            return new PromptResult { Status = line == null ? PromptStatus.Cancel : PromptStatus.OK, StringResult = line };
        }

        /// <summary>
        /// Never finds a pickfirst set.
        /// </summary>
        public PromptSelectionResult SelectImplied()
        {
            return new PromptSelectionResult { Status = PromptStatus.Error };
        }

        // Model space holds only block references: each one found passes the INSERT filter.
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            Console.Write("Select objects: ");
            SelectionSet selection = new SelectionSet();
            foreach (string handle in (Console.ReadLine() ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                ObjectId id = db.ModelSpace.Find(e => string.Equals(((BlockReference)e.Object).Handle, handle, StringComparison.OrdinalIgnoreCase));
                if (id != null)
                {
                    selection.Add(new SelectedObject { ObjectId = id });
                }
            }
            return new PromptSelectionResult { Status = selection.Count > 0 ? PromptStatus.OK : PromptStatus.Error, Value = selection };
        }

        // Only -INSERT, with the block name as its one argument.
        public void Command(params object[] parameter)
        {
            string name = db.Blocks.Keys.FirstOrDefault(k => string.Equals(k, (string)parameter[1], StringComparison.OrdinalIgnoreCase));
            if (name == null)
            {
                Console.WriteLine("Block \"" + parameter[1] + "\" not found.");
                return;
            }
            BlockReference br = new BlockReference(name, (++db.LastHandle).ToString("X"));
            foreach (string[] definition in db.Blocks[name])
            {
                br.AttributeCollection.Add(new AttributeReference(definition[0], definition[1]).ObjectId);
            }
            db.ModelSpace.Add(br.ObjectId);
        }
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        /// <summary>
        /// Gives null on an empty model space, where AutoCAD's struct ObjectId would be
        /// ObjectId.Null.
        /// </summary>
        public static ObjectId EntLast()
        {
            List<ObjectId> modelSpace = Application.DocumentManager.MdiActiveDocument.Database.ModelSpace;
            return modelSpace.Count == 0 ? null : modelSpace[modelSpace.Count - 1];
        }
    }
}
