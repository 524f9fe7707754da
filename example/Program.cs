// The start: does KSP's part for a GameData folder. It reads every .cfg under the folder into
// GameDatabase, loads Gallaren, GallarenRequirements, Kerbal Konstructs and every .dll under the
// folder into AssemblyLoader, then loads the main menu, space centre, editor and flight scenes in
// turn and runs frames in each; the add-ons' log lines are printed as they come. It builds no scene
// content: bodies, vessels and statics are the game's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1 || !Directory.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <GameData folder>");
            return 2;
        }
        string gameData = Path.GetFullPath(args[0]);
        foreach (string cfg in Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories))
            GameDatabase.Instance.root.nodes.AddRange(ConfigNode.Load(cfg).nodes);

        var dlls = new List<string>();
        foreach (string name in new[] { "Gallaren", "GallarenRequirements", "KerbalKonstructs" })
            dlls.Add(Path.Combine(AppContext.BaseDirectory, name + ".dll"));
        dlls.AddRange(Directory.GetFiles(gameData, "*.dll", SearchOption.AllDirectories));
        foreach (string dll in dlls.Distinct())
            AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(Assembly.LoadFrom(dll)));
        KSPUtil.ApplicationRootPath = Path.GetDirectoryName(gameData.TrimEnd(Path.DirectorySeparatorChar));

        foreach (GameScenes scene in new[] { GameScenes.MAINMENU, GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT })
        {
            Console.WriteLine("== " + scene);
            HighLogic.LoadScene(scene);
            FrameDriver.Frames(100);
        }
        return 0;
    }
}
