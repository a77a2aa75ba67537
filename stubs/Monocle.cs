// Stand-in for the game's engine (Monocle), not the engine itself: only the members the mod calls, doing
// the plain work that lets the mod's code run. Nothing is drawn; reports go to standard output.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xna.Framework;

namespace Monocle;

public static class Engine {
    /// <summary>
    /// Fixed at one sixtieth of a second on every frame, unlike Monocle, where DeltaTime is the
    /// frame's raw time scaled by the time rate, so slowdown never shows here.
    /// </summary>
    public static float DeltaTime = 1f / 60f;
    public static int Frame;

    public static void Report(string what) => Console.WriteLine($"{Frame} {what}");
}

public class Scene {
    public List<Entity> Entities = new();
    private readonly List<Entity> removing = new();
    public float TimeActive;

    public Scene() {
        Engine.Frame = 0;
    }

    /// <summary>
    /// Builds a fresh Tracker on each access that scans every entity of the scene, so any type can
    /// be looked up; Monocle keeps one Tracker that holds lists only for tracked types.
    /// </summary>
    public Tracker Tracker => new(this);

    /// <summary>
    /// The entity joins the list and gets Added at once; Monocle instead queues it and adds it when
    /// the scene next updates its lists.
    /// </summary>
    public void Add(Entity entity) {
        Entities.Add(entity);
        entity.Added(this);
        Engine.Report($"added {entity.GetType().Name} at {entity.Position}");
    }

    public void Remove(Entity entity) {
        if (!removing.Contains(entity)) removing.Add(entity);
    }

    public virtual void Update() {
        Engine.Frame++;
        TimeActive += Engine.DeltaTime;
        foreach (Entity entity in Entities.ToArray()) {
            if (entity.Active && entity.Scene == this) entity.Update();
        }
        foreach (Entity entity in removing) {
            Entities.Remove(entity);
            entity.Scene = null;
            Engine.Report($"removed {entity.GetType().Name} at {entity.Position}");
        }
        removing.Clear();
    }

    public bool OnInterval(float interval) =>
        (int) ((TimeActive - Engine.DeltaTime) / interval) < (int) (TimeActive / interval);
}

public class Tracker(Scene scene) {
    public T GetEntity<T>() where T : Entity => scene.Entities.OfType<T>().FirstOrDefault();
    public List<Entity> GetEntities<T>() where T : Entity => scene.Entities.OfType<T>().Cast<Entity>().ToList();
    public List<Component> GetComponents<T>() where T : Component =>
        scene.Entities.SelectMany(e => e.Components).OfType<T>().Cast<Component>().ToList();
}

/// <summary>
/// Has no effect in this stub, since its Tracker scans all entities; in Monocle only types marked
/// with this attribute can be fetched from the Tracker.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class TrackedAttribute(bool inherited = false) : Attribute {
    public bool Inherited = inherited;
}

public class Entity(Vector2 position) {
    public Vector2 Position = position;
    public Scene Scene;
    public int Depth;
    public int Tag;
    public bool Active = true, Visible = true, Collidable = true;
    public Collider Collider;
    public List<Component> Components = new();

    public Entity() : this(Vector2.Zero) {
    }

    public float X { get => Position.X; set => Position.X = value; }
    public float Y { get => Position.Y; set => Position.Y = value; }
    public float Left { get => X + Collider.Left; set => X = value - Collider.Left; }
    public float Right { get => Left + Collider.Width; set => Left = value - Collider.Width; }
    public float Top { get => Y + Collider.Top; set => Y = value - Collider.Top; }
    public float Bottom { get => Top + Collider.Height; set => Top = value - Collider.Height; }
    public Vector2 Center => new(Left + Collider.Width / 2, Top + Collider.Height / 2);
    public float CenterY => Center.Y;

    public void Add(Component component) {
        Components.Add(component);
        component.Added(this);
    }

    public virtual void Added(Scene scene) => Scene = scene;

    public virtual void Update() {
        foreach (Component component in Components.ToArray()) {
            if (component.Active && component.Entity == this) component.Update();
        }
    }

    public void RemoveSelf() => Scene?.Remove(this);
    public T SceneAs<T>() where T : Scene => Scene as T;
    public void AddTag(int tag) => Tag |= tag;
    public void RemoveTag(int tag) => Tag &= ~tag;

    public bool CollideCheck(Entity other) => other != this && other.Collidable && Collider != null
        && other.Collider != null && Collider.Overlaps(Position, other.Collider, other.Position);

    public T CollideFirst<T>() where T : Entity => Scene.Entities.OfType<T>().FirstOrDefault(CollideCheck);
    public bool CollideCheck<T>() where T : Entity => CollideFirst<T>() != null;
    public bool CollideCheck<T>(Vector2 at) where T : Entity => CollideFirst<T>(at) != null;

    public T CollideFirst<T>(Vector2 at) where T : Entity {
        Vector2 was = Position;
        Position = at;
        T first = CollideFirst<T>();
        Position = was;
        return first;
    }
}

public class Component {
    public Entity Entity;
    public bool Active = true, Visible = true;

    public Scene Scene => Entity?.Scene;
    public virtual void Added(Entity entity) => Entity = entity;
    public virtual void Update() {
    }

    public void RemoveSelf() {
        Entity?.Components.Remove(this);
        Entity = null;
    }
}

/// <summary>An axis-aligned box relative to its entity's position; a Circle keeps its bounding box here.</summary>
public class Collider {
    public Vector2 Position;
    public float Width, Height;

    public float Left { get => Position.X; set => Position.X = value; }
    public float Top { get => Position.Y; set => Position.Y = value; }
    public Vector2 Size => new(Width, Height);
    public Vector2 HalfSize => Size / 2;

    public bool Overlaps(Vector2 at, Collider other, Vector2 otherAt) {
        Vector2 a = at + Position, b = otherAt + other.Position;
        if (this is Circle && other is Circle) {
            return Vector2.Distance(a + HalfSize, b + other.HalfSize) < (Width + other.Width) / 2;
        }
        if (this is Circle || other is Circle) {
            (Vector2 centre, float radius) = this is Circle ? (a + HalfSize, Width / 2) : (b + other.HalfSize, other.Width / 2);
            (Vector2 corner, Vector2 size) = this is Circle ? (b, other.Size) : (a, Size);
            return Vector2.Distance(centre, Vector2.Clamp(centre, corner, corner + size)) < radius;
        }
        return a.X < b.X + other.Width && b.X < a.X + Width && a.Y < b.Y + other.Height && b.Y < a.Y + Height;
    }
}

public class Hitbox : Collider {
    public Hitbox(float width, float height, float x = 0f, float y = 0f) {
        Width = width;
        Height = height;
        Position = new Vector2(x, y);
    }
}

public class Circle : Collider {
    public Circle(float radius, float x = 0f, float y = 0f) {
        Width = Height = radius * 2;
        Position = new Vector2(x - radius, y - radius);
    }
}

public static class Calc {
    public static Random Random = new();

    public static float Approach(float value, float target, float maxMove) =>
        value > target ? Math.Max(value - maxMove, target) : Math.Min(value + maxMove, target);

    public static float Range(this Random random, float min, float max) => min + random.NextFloat(max - min);
    public static float NextFloat(this Random random, float max) => (float) random.NextDouble() * max;
    public static Vector2 AngleToVector(float angle, float length) => new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * length;
    public static Vector2 SafeNormalize(this Vector2 vector) => vector == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(vector);
}

/// <summary>Steps its enumerator once a frame; a yielded float waits that many seconds.</summary>
public class Coroutine(IEnumerator routine) : Component {
    private float wait;

    /// <summary>
    /// A yielded IEnumerator is stepped past like any other value here, whereas Monocle's Coroutine
    /// runs such a nested routine to its end before resuming the outer one.
    /// </summary>
    public override void Update() {
        if (wait > 0f) {
            wait -= Engine.DeltaTime;
        } else if (!routine.MoveNext()) {
            RemoveSelf();
        } else if (routine.Current is float seconds) {
            wait = seconds - Engine.DeltaTime;
        }
    }

    public void Cancel() => Active = false;
}

public class MTexture(string path, int width, int height) {
    public string Path = path;
    public int Width = width, Height = height;
}

public class Atlas {
    /// <summary>Finds Graphics/Atlases/Gameplay/PATH.png in the mod's folder and reads its size.</summary>
    public MTexture this[string path] {
        get {
            string file = Path.Combine(GFX.ModFolder, "Graphics/Atlases/Gameplay", path + ".png");
            if (!File.Exists(file)) throw new FileNotFoundException($"missing texture {path}", file);
            byte[] png = File.ReadAllBytes(file);
            return new MTexture(path, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
        }
    }
}

public class SpriteBank {
    /// <summary>Builds the sprite ID of the mod's Graphics/Sprites.xml, with the first frame of each animation.</summary>
    public Sprite Create(string id) {
        XElement xml = XDocument.Load(Path.Combine(GFX.ModFolder, "Graphics/Sprites.xml")).Root.Element(id)
            ?? throw new KeyNotFoundException($"missing sprite {id}");
        Sprite sprite = new();
        foreach (XElement animation in xml.Elements().Where(e => e.Attribute("id") != null)) {
            sprite.Animations[(string) animation.Attribute("id")] = GFX.Game[(string) xml.Attribute("path") + (string) animation.Attribute("path") + "00"];
        }
        sprite.Play((string) xml.Attribute("start"));
        return sprite;
    }
}

public static class GFX {
    public static string ModFolder = ".";
    public static Atlas Game = new();
    public static SpriteBank SpriteBank = new();
}

public class Image(MTexture texture) : Component {
    public MTexture Texture = texture;
    public Vector2 Position;
    public Vector2 Scale = Vector2.One;
    public Color Color = Color.White;
    public bool FlipX;

    public float Width => Texture.Width;
    public float Height => Texture.Height;
}

public class Sprite() : Image(null) {
    public Dictionary<string, MTexture> Animations = new();
    public string CurrentAnimationID;
    public float Rate = 1f;

    public void SetColor(Color color) => Color = color;

    /// <summary>
    /// Shows only the first frame of the animation and ignores restart and randomizeFrame;
    /// Monocle's Sprite steps through an animation's frames over time.
    /// </summary>
    public void Play(string id, bool restart = false, bool randomizeFrame = false) {
        Texture = Animations.TryGetValue(id ?? "", out MTexture frame) ? frame : throw new KeyNotFoundException($"missing animation {id}");
        CurrentAnimationID = id;
    }
}

public class ParticleType {
    public enum FadeModes { None, Linear, Late, InAndOut }

    public Color Color;
    public float Size, DirectionRange, SpeedMin, SpeedMax, SpeedMultiplier, LifeMin, LifeMax;
    public FadeModes FadeMode;

    public ParticleType() {
    }

    public ParticleType(ParticleType copy) {
        foreach (var field in typeof(ParticleType).GetFields()) field.SetValue(this, field.GetValue(copy));
    }
}

/// <summary>Particles are the renderer's: emitting draws nothing.</summary>
public class ParticleSystem {
    public void Emit(ParticleType type, Vector2 position, float direction = 0f) {
    }

    public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange, float direction) {
    }
}

/// <summary>A 320x180 view whose top-left is position.</summary>
public class Camera {
    public Vector2 position;

    public float X => position.X;
    public float Y => position.Y;
    public float Left => X;
    public float Right => X + 320f;
}

/// <summary>Check is true while held; the host sets Pressed on the first frame of a press.</summary>
public class VirtualButton {
    public bool Check, Pressed;

    public static implicit operator bool(VirtualButton button) => button.Check;
}

public class VirtualIntegerAxis {
    public int Value;

    public static implicit operator int(VirtualIntegerAxis axis) => axis.Value;
}
