// The example host: loads the mod as the game's loader would, builds the room of the map file given and plays it.
using System.IO;
using Celeste.Mod;
using RenleTor.Example;

Everest.LoadMod(Room.ModFolder());
Room room = new();
foreach (string line in File.ReadLines(args[0])) room.Run(line);
