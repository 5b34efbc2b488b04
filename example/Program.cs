using System;
using System.IO;
using BepInEx.Logging;
using Example;

// BepInEx's log and the game's console go to standard output.
Logger.Listeners.Add(new ConsoleLogListener());
ConsoleApp.Output = Console.WriteLine;

Host.LoadPlugin(Directory.GetCurrentDirectory());
Host.StartGame();
Host.Run(1f);

// Each typed line goes to the game's console; the game then runs on for a few seconds.
string line;
while ((line = Console.ReadLine()) != null)
{
    Host.Type(line);
    Host.Run(5f);
}
