// Stands in for AutoCAD, the host program: acad.exe PLUGIN.dll [DRAWING] loads the plug-in and runs its commands typed at the prompt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

public static class Host
{
    public static void Main(string[] args)
    {
        Database db = new Database(args.Length < 2, false);
        if (args.Length > 1)
        {
            db.ReadDwgFile(args[1], FileOpenMode.OpenForReadAndAllShare, true, "");
        }
        Application.DocumentManager.MdiActiveDocument = new Document(db);

        List<IExtensionApplication> applications = new List<IExtensionApplication>();
        Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (Type type in Assembly.LoadFrom(args[0]).GetTypes())
        {
            if (typeof(IExtensionApplication).IsAssignableFrom(type))
            {
                applications.Add((IExtensionApplication)Activator.CreateInstance(type));
                applications.Last().Initialize();
            }
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                foreach (CommandMethodAttribute command in method.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                {
                    commands[command.GlobalName] = method;
                }
            }
        }

        Console.Write("Command: ");
        for (string name = Console.ReadLine(); name != null; name = Console.ReadLine())
        {
            MethodInfo method;
            if (commands.TryGetValue(name.Trim(), out method))
            {
                method.Invoke(null, null);
                // Listing every reference after each known command is this host's own output, not
                // AutoCAD's; the tests assert on it.
                foreach (ObjectId id in db.ModelSpace)
                {
                    BlockReference br = (BlockReference)id.Object;
                    Console.WriteLine(br.Handle + " " + br.Name + string.Concat(br.AttributeCollection.Select(a => " " + ((AttributeReference)a.Object).Tag + "=" + ((AttributeReference)a.Object).TextString)));
                }
            }
            else if (name.Trim() != "")
            {
                Console.WriteLine("Unknown command \"" + name.Trim() + "\".");
            }
            Console.Write("Command: ");
        }
        foreach (IExtensionApplication application in applications)
        {
            application.Terminate();
        }
    }
}
