// The start: loads the plug-in as the mod loader does, shows the main menu, hosts a world for a few seconds and quits.
using System.IO;
using System.Linq;
using BepInEx;
using Example;

var config = Path.Combine(Directory.GetCurrentDirectory(), "example-config");
Host.MainMenu();
Host.Load(config);
Host.Frames(0.2);
System.Console.WriteLine("== Main menu ==");
foreach (var text in Host.Texts()) System.Console.WriteLine(text);

var player = Host.StartWorld(server: true, worldUid: 424242, uid: 1, playerID: 1001, name: "Ragnhild");
player.GetInventory().AddItem(Host.Item("MeadHealthMinor", 1));
Host.Frames(2);
System.Console.WriteLine("== World ==");
foreach (var text in Host.Texts()) System.Console.WriteLine(text);
System.Console.WriteLine("== Journal ==");
foreach (var file in Directory.GetFiles(Path.Combine(Paths.ConfigPath, "VikingRevival"), "*.json"))
    System.Console.WriteLine(file + ":\n" + File.ReadAllText(file));
Host.Quit();
