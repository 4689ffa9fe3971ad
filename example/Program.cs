// The start: builds the world, loads the plug-in, runs frames and hands each typed line to the game's console.
using UnityEngine;
using Rentevex.Example;

World.LoadPlugin();
World.Build();
Engine.Run(60);
string line;
while ((line = System.Console.ReadLine()) != null)
{
    if (line.Trim().Length > 0) global::Console.instance.TryRunCommand(line.Trim());
    Engine.Run(30);
}
Object.Destroy(World.Plugin.gameObject);
Engine.Step();
