using System.IO;
using Example;

// Starts the plug-in in its host, then types each line of standard input into the game console.
string root = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
Host.Start(root);
string line;
while ((line = System.Console.In.ReadLine()) != null)
    Host.Type(line);
