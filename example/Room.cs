using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace RenleTor.Example;

/// <summary>
/// The host's part: one room built from a map file, line by line, and played with scripted input.
/// </summary>
public class Room {
    public Level Level = new();

    /// <summary>The mod's folder: the first folder up from this program that holds everest.yaml.</summary>
    public static string ModFolder() {
        string folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "everest.yaml"))) folder = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(folder));
        return folder;
    }

    /// <summary>Runs one map line: room, solid, frames, or an entity with its key=value pairs.</summary>
    public void Run(string line) {
        string[] words = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        float Number(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
        Vector2 offset = new(Level.Bounds.X, Level.Bounds.Y);
        switch (words[0]) {
            case "room":
                Level.Bounds = new Rectangle((int) Number(1), (int) Number(2), (int) Number(3), (int) Number(4));
                Level.Camera.position = new Vector2(Number(1), Number(2));
                return;
            case "solid":
                Level.Add(new Solid(offset + new Vector2(Number(1), Number(2)), Number(3), Number(4), false));
                return;
            case "frames":
                Play((int) Number(1), words.Length > 2 ? words[2] : "");
                return;
        }
        EntityData data = new() {
            Name = words[0],
            Position = new Vector2(Number(1), Number(2)),
            Values = words.Skip(3).Select(w => w.Split('=', 2)).ToDictionary(pair => pair[0], pair => (object) pair[1]),
        };
        data.Width = data.Int("width");
        data.Height = data.Int("height");
        Vector2 at = offset + data.Position;
        Level.Add(words[0] switch {
            "player" => new Player(at),
            "spring" => new Spring(at, Spring.Orientations.Floor),
            "wallSpringLeft" => new Spring(at, Spring.Orientations.WallLeft),
            "wallSpringRight" => new Spring(at, Spring.Orientations.WallRight),
            "seekerBarrier" => new SeekerBarrier(at, data.Width, data.Height),
            "theoCrystal" => new TheoCrystal(at),
            _ => Everest.CreateEntity(data, offset),
        });
    }

    /// <summary>Plays frames holding KEYS (letters of L R U D J G; G is pressed on the first frame only), then prints the player and the mod's entities.</summary>
    public void Play(int frames, string keys) {
        for (int frame = 0; frame < frames; frame++) {
            Input.MoveX.Value = (keys.Contains('R') ? 1 : 0) - (keys.Contains('L') ? 1 : 0);
            Input.MoveY.Value = (keys.Contains('D') ? 1 : 0) - (keys.Contains('U') ? 1 : 0);
            Input.Jump.Pressed = keys.Contains('J') && !Input.Jump.Check;
            Input.Jump.Check = keys.Contains('J');
            Input.Grab.Pressed = Input.Grab.Check = frame == 0 && keys.Contains('G');
            Level.Update();
        }
        foreach (Entity entity in Level.Entities.Where(e => e is Player || e.GetType().Assembly != typeof(Entity).Assembly)) {
            object speed = (entity.GetType().GetField("Speed") ?? entity.GetType().GetField("speed"))?.GetValue(entity);
            Engine.Report($"{entity.GetType().Name} at {entity.Position}" + (speed == null ? "" : $" speed {speed}"));
        }
    }
}
