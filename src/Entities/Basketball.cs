/*
 * Runs a throwable ball actor that the player can pick up, carry and throw. While free, the ball
 * falls under gravity unless NoGravity is set. It slows on the ground, bounces off the level's
 * side edges and reacts to springs; while held, it only updates its depth and animation. On
 * pickup, the ball's speed scaled by BallToPlayerSpeedTransfer becomes a delayed boost for the
 * player; on release, the ball's speed comes from held input, BaseThrowSpeed and part of the
 * player's speed. EntityVersion gates newer rules: 1 or more lets seeker barriers destroy the
 * ball, and 2 or more stops squishing and pushing while it is held.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;
using Celeste.Mod.Helpers;
using Celeste.Mod.RenleTor;
using System.Collections;

namespace Celeste.Mod.RenleTor.Entities {
    [Tracked]
    [CustomEntity("Renletor/Basketball")]
    public partial class Basketball : Actor {
        /// <summary>
        /// Behaviour level read from map data: 1 or more enables seeker barrier destruction, and 2
        /// or more also changes squish and pushing rules while held.
        /// </summary>
        public int EntityVersion;

        /// <summary>
        /// Multiplies the ball's speed at pickup into the player's boost, and also picks the
        /// default tint along the gradient.
        /// </summary>
        public float BallToPlayerSpeedTransfer;
        /// <summary>
        /// Fraction of the player's speed added to the ball on release.
        /// </summary>
        public float PlayerToBallSpeedTransfer;
        public float BaseThrowSpeed;
        /// <summary>
        /// Both cooldowns are counted down by frame time on every Update that is not dead.
        /// </summary>
        private float hardVerticalHitSoundCooldown;
        private float hitSoundCooldown;
        /// <summary>
        /// Used as the ground deceleration factor (300 * Friction per second) and as the share of
        /// speed lost on edge and spring bounces; with 0.1, a wall bounce turns Speed.X 100 into
        /// -90.
        /// </summary>
        public float Friction;
        /// <summary>
        /// Once set, Update only drifts the ball by Speed, skipping collisions, gravity and
        /// holding; Die also checks it so its effect runs only once.
        /// </summary>
        public bool Dead;
        public bool NoGravity;
        public bool LegacyUpThrow;

        public Vector2 Speed;
        public Sprite Sprite;
        public Holdable Hold;
        public Level Level;
        public Color Color;
        private Coroutine onPickupCoroutine;
        private Coroutine onReleaseCoroutine;

        private ParticleType pImpact;

        public Basketball(EntityData data, Vector2 offset) : base(data.Position + offset) {
            EntityVersion = data.Int("version", 0);
            BallToPlayerSpeedTransfer = data.Float("yeetingPower", 0f);
            Friction = data.Float("friction", 0.1f);
            PlayerToBallSpeedTransfer = data.Float("playerToBallSpeedTransfer", 0.5f);
            BaseThrowSpeed = data.Float("baseThrowSpeed", 200f);
            NoGravity = data.Bool("noGravity", false);
            LegacyUpThrow = data.Bool("legacyUpThrow", true);
            base.Depth = 43;
            // Hitbox is 8 wide and 16 tall, centred horizontally and above the position, so
            // Position is the ball's bottom centre.
            base.Collider = new Hitbox(8f, 16f, -4f, -16f);
            base.Add(Sprite = GFX.SpriteBank.Create(NoGravity ? "RenleTor_spacebasketball" : "RenleTor_basketball"));
            Sprite.Position = new Vector2(-8f, -16f);
            // The pickup area (24 by 40, from 24 above to 16 below the position) is larger than
            // the body so grabs register near the ball; OnReleaseCoroutine later widens it
            // temporarily.
            Hold = new Holdable() {
                PickupCollider = new Hitbox(24f, 40f, -12f, -24f),
                OnPickup = OnPickup,
                OnRelease = OnRelease,
                SpeedSetter = delegate (Vector2 speed) { Speed = speed; },
                SpeedGetter = () => Speed,
                OnHitSpring = HitSpring,
                SlowRun = false,
            };
            base.Add(Hold);
            if (data.Bool("useCustomColor", false)) {
                Color = data.HexColor("customColor");
            } else {
                // Keys must be ascending for ColorGradient's scan; values at or below -2.5 or
                // above 2.5 take the end colours.
                List<KeyValuePair<float, Color>> colorGradient = [
                    new(-2.5f, new Color(30, 30, 30)),
                    new(-0.5f, new Color(244, 50, 11)),
                    new(0.0f, new Color(255, 127, 39)),
                    new(0.125f, new Color(203, 252, 68)),
                    new(0.25f, new Color(71, 169, 255)),
                    new(0.5f, new Color(71, 74, 255)),
                    new(1f, new Color(255, 60, 255)),
                    new(2.5f, new Color(255, 255, 255)),
                ];
                // Example: the default transfer 0 falls on the 0.0 key with fraction 1, which
                // gives the orange entry; 0.1875 lies halfway between 0.125 and 0.25 and mixes
                // those two colours with saturation 2.5.
                Color = ColorGradient(BallToPlayerSpeedTransfer, colorGradient, 2.5f);
            }
            Sprite.SetColor(Color);
            // Impact particles take the ball's tint; 1.7453293 radians is a 100 degree spread.
            pImpact = new ParticleType {
                Color = Color,
                Size = 1f,
                FadeMode = ParticleType.FadeModes.Late,
                DirectionRange = 1.7453293f,
                SpeedMin = 10f,
                SpeedMax = 20f,
                SpeedMultiplier = 0.1f,
                LifeMin = 0.3f,
                LifeMax = 0.8f,
            };
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            // Update and ImpactParticles read Level's bounds and particle system, so the ball must
            // be added to a Level scene before it updates.
            Level = base.SceneAs<Level>();
        }

        public override void Update() {
            base.Update();
            if (Dead) {
                // A dead ball keeps drifting at its last speed, without collisions or gravity,
                // until the destroy animation removes it.
                Position += Speed * Engine.DeltaTime;
                return;
            }
            if (EntityVersion >= 1) {
                // Each barrier is made collidable only for this overlap test and then set back,
                // since CollideCheck ignores entities that are not collidable.
                foreach (SeekerBarrier e in Scene.Tracker.GetEntities<SeekerBarrier>()) {
                    e.Collidable = true;
                    bool touchesBarrier = base.CollideCheck(e);
                    e.Collidable = false;
                    if (touchesBarrier) {
                        Dead = true;
                        this.Collidable = false;
                        Sprite.Rate = 1f;
                        // The holder's speed is read before Drop and Speed is assigned after it,
                        // so the ball drifts at a third of the player's speed; a free ball keeps a
                        // third of its own.
                        if (Hold.IsHeld) {
                            Vector2 holdSpeed = Hold.Holder.Speed;
                            Hold.Holder.Drop();
                            Speed = holdSpeed / 3f;
                            Input.Rumble(RumbleStrength.Light, RumbleLength.Medium);
                        } else {
                            Speed /= 3f;
                        }
                        // The coroutine flashes the ball and removes it after one second; the
                        // return skips the rest of this frame.
                        Add(new Coroutine(DestroyAnimationCoroutine()));
                        return;
                    }
                }
            }
            if (Hold.IsHeld) {
                base.Depth = 1;
            } else {
                base.Depth = 43;
            }
            hitSoundCooldown -= Engine.DeltaTime;
            hardVerticalHitSoundCooldown -= Engine.DeltaTime;
            if (!Hold.IsHeld) {
                // On the ground, horizontal speed decays toward zero by 300 * Friction per second
                // (30 with the default 0.1); only in the air does gravity add 400 per second, and
                // only when NoGravity is off.
                if (base.OnGround(1)) {
                    Speed.X = Calc.Approach(Speed.X, 0f, 300f * Friction * Engine.DeltaTime);
                } else if (!NoGravity) {
                    Speed.Y += 400f * Engine.DeltaTime;
                }
                MoveH(Speed.X * Engine.DeltaTime, OnCollideH);
                MoveV(Speed.Y * Engine.DeltaTime, OnCollideV);
                // The level's side edges act as walls: the ball is clamped inside, its X speed is
                // reversed and both components are scaled by 1 - Friction.
                if (Right > Level.Bounds.Right) {
                    Right = Level.Bounds.Right;
                    Speed.X *= -(1f - Friction);
                    Speed.Y *= 1f - Friction;
                } else if (Left < Level.Bounds.Left) {
                    Left = Level.Bounds.Left;
                    Speed.X *= -(1f - Friction);
                    Speed.Y *= 1f - Friction;
                }
                // A ball that falls entirely below the level is removed.
                if (Top > Level.Bounds.Bottom) {
                    RemoveSelf();
                }
                // Only a gravity-free ball is bounced back from above the top edge; with gravity,
                // it may leave upward and fall back.
                if (Bottom < Level.Bounds.Top && NoGravity) {
                    Bottom = Level.Bounds.Top;
                    Speed.X *= 1f - Friction;
                    Speed.Y *= -(1f - Friction);
                }
            }

            // Speed.X / (2π * 8) is revolutions per second for a radius of 8 pixels; for example,
            // Speed.X 100 gives a rate of about 1.99.
            Sprite.Rate = Speed.X / 8f / ((float)Math.PI * 2);
            Hold.CheckAgainstColliders();
        }

        /// <summary>
        /// Spawns a separate entity that carries the DeathEffect at the ball's centre and removes
        /// itself when the effect ends, then removes the ball.
        /// </summary>
        public void Die() {
            if (Dead) {
                return;
            }
            Dead = true;
            Audio.Play("event:/char/madeline/death", Position);
            Entity entity = new Entity(Position);
            entity.Add(new DeathEffect(Sprite.Color, base.Center - Position) {
                OnEnd = entity.RemoveSelf
            });
            Scene.Add(entity);
            Sprite.Visible = false;
            base.Depth = -1000000;
            AllowPushing = false;
            RemoveSelf();
        }

        /// <summary>
        /// Returns true only when the spring changes the ball's motion; a held ball, or one already
        /// moving away fast enough, is ignored. A floor spring guarantees at least 160 upward and
        /// reflects faster downward speed: Speed.Y 300 becomes -300, and Speed.Y 50 becomes -160.
        /// </summary>
        public bool HitSpring(Spring spring) {
            if (!Hold.IsHeld) {
                if (spring.Orientation == Spring.Orientations.Floor && Speed.Y > -160f) {
                    Speed.X *= 1f - Friction;
                    Speed.Y = Math.Min(-Speed.Y, -160f);
                    return true;
                }
                // A left-wall spring pushes right at no less than 220 (Speed.X -300 becomes 300),
                // moves the ball up to 4 pixels toward the spring's height, and adds a small hop
                // when gravity applies.
                if (spring.Orientation == Spring.Orientations.WallLeft && Speed.X < 220f) {
                    MoveTowardsY(spring.CenterY + 5f, 4f);
                    Speed.X = Math.Max(-Speed.X, 220f);
                    if (!NoGravity)  {
                        Speed.Y += -40f;
                    }
                    return true;
                }
                if (spring.Orientation == Spring.Orientations.WallRight && Speed.X > -220f) {
                    MoveTowardsY(spring.CenterY + 5f, 4f);
                    Speed.X = Math.Min(-Speed.X, -220f);
                    if (!NoGravity) {
                        Speed.Y += -40f;
                    }
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// From version 2, a held ball ignores squishing; otherwise, it tries to wiggle out up to 3
        /// pixels on each axis before dying.
        /// </summary>
        public override void OnSquish(CollisionData data) {
            if (EntityVersion >= 2 && Hold.IsHeld) {
                return;
            }
            if (!TrySquishWiggle(data, 3, 3)) {
                Die();
            }
        }

        /// <summary>
        /// Any pending boost from an earlier pickup is dropped first, and the new boost uses the
        /// ball's speed from before it is zeroed below.
        /// </summary>
        private void OnPickup() {
            onPickupCoroutine?.RemoveSelf();
            Add(onPickupCoroutine = new Coroutine(OnPickupCoroutine(BallToPlayerSpeedTransfer * Speed)));
            if (EntityVersion >= 2) {
                AllowPushing = false;
            }
            Speed = Vector2.Zero;
            // Persistent keeps the held ball across room loads; OnRelease removes the tag again.
            AddTag(Tags.Persistent);
        }

        private IEnumerator OnPickupCoroutine(Vector2 yeet) {
            yield return 0.16f; // input reading this late is mostly for dashes that end up releasing the basketball with up or jump held
            // Refreshes input
            yield return null; // Refreshes Celeste.Input highlights (and 'new' buttons).
            Player player = Scene.Tracker.GetEntity<Player>();
            if (player?.Dead ?? true) { // If player is dead, don't attempt to read input state so the game doesn't crash
                onPickupCoroutine.RemoveSelf();
                onPickupCoroutine.Cancel();
                yield break;
            }
            // A lot of the following thresholds exist to cancel the vertical even when you press both directions, to avoid getting both boosts.
            // You still get the normal horizontal boost.
            if (Input.MoveY > 0) {
                // Down: player Y speed becomes the largest of current, current + yeet.Y and
                // yeet.Y, so the boost never slows the player; with current 50, yeet.Y 100 gives
                // 150, while yeet.Y -100 leaves 50.
                player.Speed.Y = Math.Max(player.Speed.Y, Math.Max(player.Speed.Y + yeet.Y, yeet.Y));
            } else if (Input.Jump || Input.MoveY < 0) {
                // Up or jump mirrors the down case with minimums, so it can only make the player
                // move faster upward.
                player.Speed.Y = Math.Min(player.Speed.Y, Math.Min(player.Speed.Y + yeet.Y, yeet.Y));
            }
            if (Input.MoveX < 0) {
                // Horizontal input gives 1.5 times yeet.X, again only when that increases the
                // player's speed in the held direction.
                player.Speed.X = Math.Min(player.Speed.X, Math.Min(player.Speed.X + 1.5f * yeet.X, 1.5f * yeet.X));
            } else if (Input.MoveX > 0) {
                player.Speed.X = Math.Max(player.Speed.X, Math.Max(player.Speed.X + 1.5f * yeet.X, 1.5f * yeet.X));
            } else { // in this particular case we want the boost in the up/down direction to add up to the player's speed so that there's
                // no horizontal transfer losses when doing vertical throws
                player.Speed.X += 0.5f * yeet.X;
            }
        }

        /// <summary>
        /// The incoming force is overwritten: Y comes from held vertical input, and X comes from
        /// horizontal input only when a vertical direction is held. Holding up-right with
        /// BaseThrowSpeed 200 and a still player gives Speed (200, -200).
        /// </summary>
        private void OnRelease(Vector2 force) {
            if (EntityVersion >= 2) {
                AllowPushing = true;
            }
            RemoveTag(Tags.Persistent);
            Player player = Scene.Tracker.GetEntity<Player>();

            force.Y = Input.MoveY;
            if (force.Y != 0) {
                force.X = Input.MoveX;
            }

            Speed = force * BaseThrowSpeed + PlayerToBallSpeedTransfer * player.Speed;
            // With LegacyUpThrow off, a straight up throw pushes the player 80 in the facing
            // direction, because Facing converts to +1 or -1.
            if (!LegacyUpThrow && Input.MoveY.Value == -1 && Input.MoveX.Value == 0) {
                player.Speed.X += 80f * (int) player.Facing;
            }

            onReleaseCoroutine?.RemoveSelf();
            Add(onReleaseCoroutine = new Coroutine(OnReleaseCoroutine()));
        }
        private IEnumerator OnReleaseCoroutine() {
            // After release, the pickup box widens to 36; after two frames, it shrinks 2 per frame
            // for six frames and moves Left by 1 each step, ending at 24 wide and centred as
            // built.
            Hold.PickupCollider = new Hitbox(36f, 40f, -18f, -24f);
            yield return null;
            yield return null;
            // does a gradual reduction in pickup width for less immediate regrabbing shenanigans
            for (int i = 0; i < 6; ++i) {
                yield return null;
                Hold.PickupCollider.Width -= 2;
                Hold.PickupCollider.Left += 1;
            }
        }
        /// <summary>
        /// Flashes white for 0.1 seconds, shows the ball tint for 0.9 seconds while the explode
        /// animation plays, then removes the ball.
        /// </summary>
        private IEnumerator DestroyAnimationCoroutine() {
            Audio.Play("event:/new_content/game/10_farewell/glider_emancipate", base.Position);
            Sprite.Play("explode", restart: false, randomizeFrame: false);
            Sprite.Color = Color.White;
            yield return 0.1f;
            Sprite.Color = Color;
            yield return 0.9f;
            RemoveSelf();
        }

        /// <summary>
        /// Emits 12 particles along the face that was hit, spread 6 pixels along that face and
        /// aimed back out of it; with Y pointing down, a bottom hit sprays at -π/2, which is
        /// upward.
        /// </summary>
        private void ImpactParticles(Vector2 dir) {
            float direction;
            Vector2 pos;
            Vector2 range;
            if (dir.X > 0f) {
                direction = (float)Math.PI;
                pos = new Vector2(Right, base.Y - 4f);
                range = Vector2.UnitY * 6f;
            } else if(dir.X < 0f) {
                direction = 0f;
                pos = new Vector2(Left, base.Y - 4f);
                range = Vector2.UnitY * 6f;
            } else if (dir.Y > 0f) {
                direction = (float)-(Math.PI / 2);
                pos = new Vector2(base.X, Bottom);
                range = Vector2.UnitX * 6f;
            } else {
                direction = (float)(Math.PI / 2);
                pos = new Vector2(base.X, Top);
                range = Vector2.UnitX * 6f;
            }
            Level.Particles.Emit(pImpact, 12, pos, range, direction);
        }

        // gradient parametrized by the value "pos" is saturated to the ends on both ends, and there exists a default value
        // of the saturation parameter for piecewise_linear interpolations, which is most noticeable on just two point color
        // gradients, where it will interpolate non-linearly depending on the value of saturation
        public static Color ColorGradient(float pos, List<KeyValuePair<float, Color>> gradient, float saturation = 1f) {
            // Positions at or below the first key return its colour; positions above the last key
            // match no segment in the loop and fall through to the last colour.
            if (pos <= gradient[0].Key) {
                return gradient[0].Value;
            }

            // Each channel blends as ((1-f)·a^s + f·b^s)^(1/s); with s 1 this is linear, while s
            // 2.5 mixing channels 0 and 1 at f 0.5 gives 0.5^0.4 ≈ 0.76, which is brighter than
            // 0.5.
            for (int i = 0; i < gradient.Count-1; ++i) {
                if (pos >= gradient[i].Key) {
                    if (pos <= gradient[i+1].Key) {
                        float fraction = (pos - gradient[i].Key) / (gradient[i+1].Key - gradient[i].Key);
                        return new Color(
                            MathF.Pow((1 - fraction) * MathF.Pow(gradient[i].Value.R / 255f, saturation) + fraction * MathF.Pow(gradient[i+1].Value.R / 255f, saturation), 1/saturation),
                            MathF.Pow((1 - fraction) * MathF.Pow(gradient[i].Value.G / 255f, saturation) + fraction * MathF.Pow(gradient[i+1].Value.G / 255f, saturation), 1/saturation),
                            MathF.Pow((1 - fraction) * MathF.Pow(gradient[i].Value.B / 255f, saturation) + fraction * MathF.Pow(gradient[i+1].Value.B / 255f, saturation), 1/saturation),
                            MathF.Pow((1 - fraction) * MathF.Pow(gradient[i].Value.A / 255f, saturation) + fraction * MathF.Pow(gradient[i+1].Value.A / 255f, saturation), 1/saturation)
                        );
                    }
                }
            }

            return gradient[gradient.Count - 1].Value;
        }
    }
}
