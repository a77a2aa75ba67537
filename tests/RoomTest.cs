using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Celeste.Mod;
using Monocle;
using RenleTor.Example;
using Xunit;

// The stand-in's input and report line are shared by every room.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenleTor.Tests;

/// <summary>Plays rooms as the example host does, with the reports kept in Output.</summary>
public abstract class RoomTest {
    protected const string Floor = "solid 0 172 320 8\n";
    protected readonly StringWriter Output = new();

    protected RoomTest() => Console.SetOut(Output);

    protected static string Court => File.ReadAllText(Path.Combine(Room.ModFolder(), "example/court.map"));

    /// <summary>Loads the mod as the game's loader would, then runs each line of the map.</summary>
    protected static Room Play(string map) {
        Everest.LoadMod(Room.ModFolder());
        Room room = new();
        foreach (string line in map.Split('\n')) room.Run(line);
        return room;
    }

    protected static T Get<T>(Room room) where T : Entity => room.Level.Tracker.GetEntity<T>();
    protected static List<T> All<T>(Room room) where T : Entity => room.Level.Tracker.GetEntities<T>().Cast<T>().ToList();

    /// <summary>Plays FRAMES frames holding KEYS, reading a value after each one.</summary>
    protected static List<float> Trace(Room room, int frames, string keys, Func<float> read) =>
        Enumerable.Range(0, frames).Select(_ => { room.Play(1, keys); return read(); }).ToList();
}
