// Stand-in for the game (Celeste), not the game itself: only the members the mod calls, doing the plain
// work that lets the mod's code run. Sounds, flags and deaths are reported on standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public class CollisionData {
    public Vector2 Direction, Moved, TargetPosition;
    public Solid Hit;
}

public class Actor(Vector2 position) : Entity(position) {
    public bool AllowPushing = true;
    private Vector2 remainder;

    public bool MoveH(float amount, Action<CollisionData> onCollide = null) => Move(Vector2.UnitX, ref remainder.X, amount, onCollide);
    public bool MoveV(float amount, Action<CollisionData> onCollide = null) => Move(Vector2.UnitY, ref remainder.Y, amount, onCollide);

    /// <summary>Moves pixel by pixel, keeping the fraction, and stops before a solid.</summary>
    private bool Move(Vector2 axis, ref float fraction, float amount, Action<CollisionData> onCollide) {
        fraction += amount;
        int move = (int) Math.Round(fraction);
        fraction -= move;
        Vector2 target = Position + axis * move, step = axis * Math.Sign(move);
        for (int moved = 0; moved != move; moved += Math.Sign(move)) {
            if (CollideFirst<Solid>(Position + step) is Solid hit) {
                fraction = 0f;
                onCollide?.Invoke(new CollisionData { Direction = step, Moved = axis * moved, TargetPosition = target, Hit = hit });
                return true;
            }
            Position += step;
        }
        return false;
    }

    public bool OnGround(int downCheck = 1) => CollideCheck<Solid>(Position + Vector2.UnitY * downCheck);

    public void MoveTowardsY(float targetY, float maxAmount) => MoveV(Calc.Approach(Y, targetY, maxAmount) - Y);

    /// <summary>Moves to the nearest spot free of solids within the range; false if there is none.</summary>
    public bool TrySquishWiggle(CollisionData data, int wiggleX = 3, int wiggleY = 3) {
        var spots = from x in Enumerable.Range(-wiggleX, wiggleX * 2 + 1)
                    from y in Enumerable.Range(-wiggleY, wiggleY * 2 + 1)
                    orderby Math.Abs(x) + Math.Abs(y)
                    select Position + new Vector2(x, y);
        foreach (Vector2 spot in spots) {
            if (CollideCheck<Solid>(spot)) continue;
            Position = spot;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Empty here, so a squished actor neither wiggles nor is removed; in the game the base
    /// OnSquish tries TrySquishWiggle and removes the actor when that fails.
    /// </summary>
    public virtual void OnSquish(CollisionData data) {
    }
}

/// <summary>A static block; it also stands for the room's tiles.</summary>
public class Solid : Entity {
    public bool Safe, BlockWaterfalls;

    public Solid(Vector2 position, float width, float height, bool safe) : base(position) {
        Collider = new Hitbox(width, height);
        Safe = safe;
    }
}

public class Holdable : Component {
    public Collider PickupCollider;
    public Action OnPickup;
    public Action<Vector2> OnRelease;
    public Func<Vector2> SpeedGetter;
    public Action<Vector2> SpeedSetter;
    public Func<Spring, bool> OnHitSpring;
    public bool SlowRun;
    public Player Holder;

    public bool IsHeld => Holder != null;
    public Vector2 GetSpeed() => SpeedGetter?.Invoke() ?? Vector2.Zero;
    public void SetSpeed(Vector2 speed) => SpeedSetter?.Invoke(speed);
    public bool HitSpring(Spring spring) => OnHitSpring?.Invoke(spring) ?? false;
    public bool Check(Player player) => PickupCollider.Overlaps(Entity.Position, player.Collider, player.Position);

    public void Pickup(Player player) {
        Holder = player;
        player.Holding = this;
        OnPickup?.Invoke();
    }

    public void Release(Vector2 force) {
        Holder.Holding = null;
        Holder = null;
        OnRelease?.Invoke(force);
    }

    public void CheckAgainstColliders() {
        foreach (HoldableCollider collider in Scene.Tracker.GetComponents<HoldableCollider>().Cast<HoldableCollider>()) {
            if (collider.Check(this)) collider.OnCollide(this);
        }
    }
}

/// <summary>Calls back for each holdable whose entity overlaps its own collider (its entity's if none).</summary>
public class HoldableCollider(Action<Holdable> onCollide, Collider collider = null) : Component {
    public Action<Holdable> OnCollide = onCollide;

    public bool Check(Holdable holdable) => (collider ?? Entity.Collider).Overlaps(Entity.Position, holdable.Entity.Collider, holdable.Entity.Position);
}

public class PlayerCollider(Action<Player> onCollide) : Component {
    public override void Update() {
        Player player = Scene?.Tracker.GetEntity<Player>();
        if (player != null && Entity.CollideCheck(player)) onCollide(player);
    }
}

/// <summary>An 8x11 box above its bottom-centre; walks, falls, jumps, picks up and throws by Input.</summary>
public class Player : Actor {
    public Vector2 Speed;
    public Facings Facing = Facings.Right;
    public bool Dead;
    public bool InControl = true;
    public Holdable Holding;

    public Player(Vector2 position) : base(position) {
        Collider = new Hitbox(8f, 11f, -4f, -11f);
    }

    public override void Update() {
        base.Update();
        if (Input.MoveX != 0) Facing = (Facings) Input.MoveX.Value;
        Speed.X = Calc.Approach(Speed.X, Input.MoveX * 90f, 1000f * Engine.DeltaTime);
        if (!OnGround()) {
            Speed.Y = Calc.Approach(Speed.Y, 160f, 900f * Engine.DeltaTime);
        } else if (Input.Jump.Pressed) {
            Speed.Y = -105f;
        }
        MoveH(Speed.X * Engine.DeltaTime, _ => Speed.X = 0f);
        MoveV(Speed.Y * Engine.DeltaTime, _ => Speed.Y = 0f);
        if (Input.Grab.Pressed) {
            if (Holding != null) {
                Holding.Release(Vector2.UnitX * (int) Facing);
            } else {
                Scene.Tracker.GetComponents<Holdable>().Cast<Holdable>().FirstOrDefault(h => !h.IsHeld && h.Check(this))?.Pickup(this);
            }
        }
        if (Holding != null) Holding.Entity.Position = Position - Vector2.UnitY * 11f;
    }

    public void Drop() => Holding?.Release(Vector2.Zero);

    public void Die(Vector2 direction) {
        if (Dead) return;
        Dead = true;
        Drop();
        RemoveSelf();
        Engine.Report($"player died at {Position}, direction {direction}");
    }

    public void ExplodeLaunch(Vector2 from) => Speed = (Center - from).SafeNormalize() * 280f;
}

/// <summary>
/// Only a hitbox and a Speed that no stub code applies: it never falls, moves or can be picked up,
/// unlike the game's Theo crystal, a holdable actor with gravity.
/// </summary>
public class TheoCrystal : Actor {
    public Vector2 Speed;

    public TheoCrystal(Vector2 position) : base(position) {
        Collider = new Hitbox(8f, 10f, -4f, -10f);
    }

    public void ExplodeLaunch(Vector2 from) => Speed = (Center - from).SafeNormalize() * 280f;
}

/// <summary>Each frame a loose holdable touching it gets HitSpring(this).</summary>
public class Spring : Entity {
    public enum Orientations { Floor, WallLeft, WallRight }

    public Orientations Orientation;

    public Spring(Vector2 position, Orientations orientation) : base(position) {
        Orientation = orientation;
        Collider = orientation == Orientations.Floor ? new Hitbox(16f, 6f, -8f, -6f)
            : new Hitbox(6f, 16f, orientation == Orientations.WallLeft ? 0f : -6f, -8f);
    }

    /// <summary>
    /// Only loose holdables are handled; a player touching it is not bounced, unlike the game's
    /// springs, which launch the player.
    /// </summary>
    public override void Update() {
        base.Update();
        foreach (Holdable holdable in Scene.Tracker.GetComponents<Holdable>().Cast<Holdable>()) {
            if (!holdable.IsHeld && CollideCheck(holdable.Entity)) holdable.HitSpring(this);
        }
    }
}

/// <summary>A box that actors pass through: not collidable.</summary>
public class SeekerBarrier : Entity {
    public SeekerBarrier(Vector2 position, float width, float height) : base(position) {
        Collider = new Hitbox(width, height);
        Collidable = false;
    }
}

/// <summary>Activates once; when every Switch of the level is activated, each one finishes.</summary>
public class Switch(bool groundReset) : Component {
    public bool GroundReset = groundReset;
    public bool Activated, Finished;
    public Action OnActivate, OnFinish, OnStartFinished;

    public bool Activate() {
        if (Activated) return false;
        Activated = true;
        OnActivate?.Invoke();
        List<Switch> all = Scene.Tracker.GetComponents<Switch>().Cast<Switch>().ToList();
        if (!all.All(s => s.Activated)) return false;
        foreach (Switch other in all) {
            other.Finished = true;
            other.OnFinish?.Invoke();
        }
        return true;
    }
}

public class Session {
    public HashSet<string> Flags = new();

    public bool GetFlag(string flag) => Flags.Contains(flag);

    public void SetFlag(string flag, bool setTo = true) {
        if (setTo) Flags.Add(flag); else Flags.Remove(flag);
        Engine.Report($"flag {flag} = {setTo}");
    }
}

public class DisplacementRenderer {
    /// <summary>
    /// Draws nothing and returns nothing, unlike the game's AddBurst, which adds a displacement
    /// burst and returns it.
    /// </summary>
    public void AddBurst(Vector2 position, float duration, float radiusFrom, float radiusTo) {
    }
}

public class Level : Scene {
    public Rectangle Bounds = new(0, 0, 320, 180);
    public Camera Camera = new();
    public Session Session = new();
    public bool Transitioning;
    public ParticleSystem Particles = new();
    public DisplacementRenderer Displacement = new();

    /// <summary>
    /// Empty: the camera does not shake, unlike the game's Level.Shake.
    /// </summary>
    public void Shake(float time = 0.3f) {
    }
}

public static class Audio {
    public static void Play(string path, Vector2 position) => Engine.Report($"sound {path} at {position}");
}

public static class SoundEmitter {
    public static void Play(string path) => Engine.Report($"sound {path}");
}

public class SoundSource(string path) : Component {
    public override void Added(Entity entity) {
        base.Added(entity);
        Audio.Play(path, entity.Position);
    }
}

/// <summary>Runs OnEnd when it ends, half a second after it starts.</summary>
public class DeathEffect(Color color, Vector2? offset = null) : Component {
    public Color Color = color;
    public Vector2 Offset = offset ?? Vector2.Zero;
    public Action OnEnd;
    private float time;

    public override void Update() {
        time += Engine.DeltaTime;
        if (time < 0.5f) return;
        OnEnd?.Invoke();
        RemoveSelf();
    }
}

public class BloomPoint(float alpha, float radius) : Component {
    public float Alpha = alpha, Radius = radius;
}

public class SummitCheckpoint {
    public class ConfettiRenderer(Vector2 position) : Entity(position);
}

public static class TouchSwitch {
    public static ParticleType P_Fire = new();
}

public static class Seeker {
    public static ParticleType P_Regen = new();
}

public enum RumbleStrength { Light, Medium, Strong }
public enum RumbleLength { Short, Medium, Long }
public enum Facings { Right = 1, Left = -1 }

/// <summary>
/// Only bits that AddTag sets: no stub code reads Tag, while in the game Persistent keeps an entity
/// through room transitions and TransitionUpdate lets it update during one.
/// </summary>
public static class Tags {
    public static int Persistent = 1, TransitionUpdate = 2;
}

public static class Input {
    public static VirtualIntegerAxis MoveX = new(), MoveY = new();
    public static VirtualButton Jump = new(), Grab = new();

    /// <summary>
    /// Empty here: no controller vibrates, unlike the game's Input.Rumble.
    /// </summary>
    public static void Rumble(RumbleStrength strength, RumbleLength length) {
    }
}

/// <summary>An entity as a map places it; each reader gives back the caller's default for a missing key.</summary>
public class EntityData {
    public string Name;
    public Vector2 Position;
    public int Width, Height;
    public Dictionary<string, object> Values = new();

    private T Get<T>(string key, T defaultValue, Func<string, T> parse) =>
        Values.TryGetValue(key, out object value) ? value is T typed ? typed : parse(value.ToString()) : defaultValue;

    public int Int(string key, int defaultValue = 0) => Get(key, defaultValue, s => int.Parse(s, CultureInfo.InvariantCulture));
    public float Float(string key, float defaultValue = 0f) => Get(key, defaultValue, s => float.Parse(s, CultureInfo.InvariantCulture));
    public bool Bool(string key, bool defaultValue = false) => Get(key, defaultValue, bool.Parse);
    public string String(string key, string defaultValue = null) => Get(key, defaultValue, s => s);
    public T Enum<T>(string key, T defaultValue = default) where T : struct => Get(key, defaultValue, s => System.Enum.Parse<T>(s, true));
    public Color HexColor(string key, Color defaultValue = default) => Get(key, defaultValue, s => {
        int rgb = int.Parse(s.TrimStart('#'), NumberStyles.HexNumber);
        return new Color(rgb >> 16 & 255, rgb >> 8 & 255, rgb & 255);
    });

    public Vector2 Vector2(string keyX, string keyY, Vector2 defaultValue = default) => new(Float(keyX, defaultValue.X), Float(keyY, defaultValue.Y));
}
