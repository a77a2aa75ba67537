/*
 * Turns a hoop into a one-time switch that fires when a carried object drops through it. A
 * holdable that touches the small collider at the top becomes the tracked object. Each update then
 * forces it downward and bounces it between two thin solids that flank the opening, until it
 * touches the wider collider below. If the switch is not yet active at that exit, nearby players
 * and crystals are launched, sound, shake, displacement and particles play, the switch activates
 * and the configured session flag is set. Update fades the ring's colour and bloom according to
 * the switch state.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Celeste.Mod.Entities;

namespace Celeste.Mod.RenleTor.Entities;

[CustomEntity("Renletor/Hoop")]
[Tracked(false)]
public class Hoop : Entity
{
    public string flag;
    public Switch Switch;
    public HoldableCollider HoldableColliderEnter;
    public HoldableCollider HoldableColliderExit;

    public Image ImageBoard;
    private Level level;
    public static readonly ParticleType P_FireGray = new ParticleType(TouchSwitch.P_Fire)
    {
        Color = Color.Gray,
    };

    private Color inactiveColor = Color.LightGray;
    private Color activeColor = Color.White;
    private Color finishColor = Color.Lime;

    public Entity HoopCircle;
    public Solid HoopLeft;
    public Solid HoopRight;
    private Holdable holdableEntering;

    public Image ImageHoop;
    private BloomPoint bloom;

    private float timer;
    private float ease;

    public Hoop(EntityData data, Vector2 offset) : base(data.Position + offset)
    {
        flag = data.String("flag");
        // Sideways hoops draw in front of the ring entity (-10500); other rotations draw far
        // behind it.
        Depth = data.String("rotation") == "hoopsideways" ? -10501 : 2006;

        // The ring is a separate entity so it can have its own depth; it only reaches the scene in
        // Added.
        HoopCircle = new Entity(Position)
        {
            Depth = -10500
        };
        HoopCircle.Add(bloom = new BloomPoint(0, 8));
        HoopCircle.Add(ImageHoop = new Image(GFX.Game["objects/RenleTor/hoop/hoopcircle00"])
        {
            Position = -20 * Vector2.One,
            Color = inactiveColor
        });

        Add(Switch = new Switch(false)
        {
            OnActivate = () =>
            {
                for (int i = 0; i < 32; i++)
                {
                    // Each of the 32 particles is aimed within a quarter of pi either side of
                    // 4.712389 radians and offset up to 8 pixels from the centre.
                    float direction = Calc.Range(Calc.Random, 4.712389f - MathHelper.PiOver4, 4.712389f + MathHelper.PiOver4);
                    float distance = Calc.NextFloat(Calc.Random, 8f);
                    level.Particles.Emit(P_FireGray, Position + Calc.AngleToVector(direction, distance), direction);
                }
            },
            OnFinish = () =>
            {
                // Resetting ease lets Update fade the ring back up toward the finished colour.
                ease = 0;
            },
            OnStartFinished = () =>
            {
                // Starting already finished skips the fade and shows the finished colour
                // immediately.
                ease = 1;
                ImageHoop.Color = finishColor;
            }
        });

        // The enter strip sits above the centre and the exit strip below it; the lower strip only
        // counts after a holdable has touched the upper one.
        Add(HoldableColliderEnter = new HoldableCollider(OnEnterHoop, new Hitbox(8, 2, -4, -8)));
        Add(HoldableColliderExit = new HoldableCollider(OnExitHoop, new Hitbox(16, 2, -8, 12)));
        // OnExitHoop searches this radius-32 circle for a player or crystal to launch.
        Collider = new Circle(32);

        // The walls are 1 pixel wide at x -8 and +7, leaving a 14-pixel gap that Update keeps the
        // tracked holdable inside.
        HoopLeft = new Solid(Position + new Vector2(-8, -1), 1, 4, true)
        {
            BlockWaterfalls = true
        };
        HoopRight = new Solid(Position + new Vector2(7, -1), 1, 4, true)
        {
            BlockWaterfalls = true
        };

        // With flipX, the negative x scale mirrors the image, and anchoring at +20 instead of -20
        // keeps it over the same 40-pixel square.
        Add(ImageBoard = new Image(GFX.Game["objects/RenleTor/hoop/" + data.String("rotation") + "00"])
        {
            Position = new Vector2(data.Bool("flipX") ? 20 : -20, -20),
            Scale = new Vector2(data.Bool("flipX") ? -1 : 1, 1)
        });
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);

        level = SceneAs<Level>();

        Scene.Add(HoopLeft);
        Scene.Add(HoopRight);
        Scene.Add(HoopCircle);
    }

    public override void Update()
    {
        base.Update();
        timer += Engine.DeltaTime * 8f;
        // ease moves at most 2 per second, so a full fade takes half a second.
        ease = Calc.Approach(ease, Switch.Finished || Switch.Activated ? 1f : 0f, Engine.DeltaTime * 2f);
        ImageHoop.Color = Color.Lerp(inactiveColor, Switch.Finished ? finishColor : activeColor, ease);
        // At ease 0 this factor pulses between 0.5 and 1 with cos(timer); at ease 1 it stays at 1
        // (0.5 + 0 + 0.5).
        ImageHoop.Color *= 0.5f + (((float)Math.Cos(timer) + 1f) / 2 * (1 - ease) * 0.5f) + 0.5f * ease;
        // The multiplication also scaled alpha, so alpha is restored to fully opaque.
        ImageHoop.Color.A = 255;
        bloom.Alpha = ease;

        if (Switch.Finished && ease == 1 && Scene.OnInterval(0.03f))
        {
            // Cubing a value in -8..8 and dividing by 64 keeps the -8..8 range but clusters sparks
            // near the centre, e.g. 4 gives 1 while 8 gives 8.
            var pos = Position + Vector2.UnitX * float.Pow(Calc.Range(Calc.Random, -8f, 8f), 3) / 64;
            level.Particles.Emit(TouchSwitch.P_Fire, pos);
        }

        if (holdableEntering == null) return;
        // Picking the object back up ends tracking, so a later exit is ignored.
        if (holdableEntering.IsHeld)
        {
            holdableEntering = null;
            return;
        }
        var speed = holdableEntering.GetSpeed();
        // Vertical speed is forced downward and grows slightly each frame, so the object cannot
        // leave back through the top.
        speed.Y = MathF.Abs(speed.Y) + Engine.DeltaTime;
        // Touching a wall pushes the object back inside and reverses its horizontal speed at 90%
        // of its magnitude.
        if (holdableEntering.Entity.Left < HoopLeft.Right)
        {
            holdableEntering.Entity.Left = HoopLeft.Right;
            speed.X = float.Abs(0.9f * speed.X);
        }
        if (holdableEntering.Entity.Right > HoopRight.Left)
        {
            holdableEntering.Entity.Right = HoopRight.Left;
            speed.X = -float.Abs(0.9f * speed.X);
        }
        holdableEntering.SetSpeed(speed);

    }
    private void OnEnterHoop(Holdable holdable)
    {
        // Only the first holdable is tracked; others entering while it is in flight are ignored.
        holdableEntering ??= holdable;
    }
    private void OnExitHoop(Holdable holdable)
    {
        // Touching the exit strip without a tracked holdable, for example from below, does
        // nothing.
        if (holdableEntering == null) return;
        holdableEntering = null;
        if (!Switch.Activated)
        {
            CollideFirst<Player>()?.ExplodeLaunch(Position);
            CollideFirst<TheoCrystal>()?.ExplodeLaunch(Position);
            Audio.Play("event:/new_content/game/10_farewell/puffer_splode", Position);

            level.Add(new SummitCheckpoint.ConfettiRenderer(Position));
            Audio.Play("event:/game/07_summit/checkpoint_confetti", Position);

            level.Shake();
            level.Displacement.AddBurst(Position, 0.4f, 12f, 36f);
            level.Displacement.AddBurst(Position, 0.4f, 24f, 48f);
            level.Displacement.AddBurst(Position, 0.4f, 36f, 60f);

            for (int i = 0; i < 36; i++)
            {
                // 36 steps of 0.17453294 radians cover a full turn; each particle is jittered by
                // up to 0.0349 radians and placed 12 to 18 pixels out.
                var angle = 0.17453294f * i;
                Vector2 position = Center + Calc.AngleToVector(angle + Calc.Range(Calc.Random, -0.034906585f, 0.034906585f), Calc.Range(Calc.Random, 12, 18));
                level.Particles.Emit(Seeker.P_Regen, position, angle);
            }

            // The closing sounds play only when Activate returns true.
            if (Switch.Activate())
            {
                SoundEmitter.Play("event:/game/general/touchswitch_last_oneshot");
                Add(new SoundSource("event:/game/general/touchswitch_last_cutoff"));
            }

            // An empty flag name sets no flag.
            if (!string.IsNullOrEmpty(flag))
                level.Session.SetFlag(flag, true);
        }
    }
}
