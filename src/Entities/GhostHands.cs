/*
 * Runs a camera-height hazard that follows the player horizontally and fills a counter while the
 * player, in control, faces the forbidden direction, draining it otherwise. When the counter
 * passes counterTriggerValue, the hands can kill the player toward the forbidden side and set a
 * session flag. They fade in as the counter fills and fade out during room transitions, which is
 * why the entity updates through transitions. Version 0 runs LegacyUpdate, where triggering starts
 * a coroutine that sweeps the hands across the player; later versions kill at once and add a dark
 * filler image.
 */
using System;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Monocle;
using Microsoft.Xna.Framework;
using System.Collections;

namespace Celeste.Mod.RenleTor.Entities {
    [Tracked]
    [CustomEntity("Renletor/GhostHands")]
    public class GhostHands : Entity {
        public int version;
        public Dir forbiddenDirection;
        /// <summary>
        /// Changes by a fixed amount per frame rather than per second, and is clamped at 0 from
        /// below.
        /// </summary>
        public float counter;
        public float counterTriggerValue;
        public float triggeringRate;
        public float recoveryRate;
        /// <summary>
        /// A null or empty flagEnable means always enabled; otherwise the hands act only while the
        /// flag equals flagEnableState.
        /// </summary>
        public string flagEnable;
        public bool flagEnableState;
        public string flagOnTrigger;
        public bool flagOnTriggerState;
        public bool killsPlayer;

        /// <summary>
        /// In version 1 and later, once set it keeps the counter rising every frame until the
        /// enable flag turns off and clears it.
        /// </summary>
        private bool triggered;
        /// <summary>
        /// +1 when Left is forbidden and -1 when Right is; the resting spot is player.X - dirSign *
        /// 40, which is 40 pixels on the forbidden side.
        /// </summary>
        private int dirSign;
        /// <summary>
        /// Used only by the version 0 path.
        /// </summary>
        private float targetXPosition;
        private Player player;
        private Sprite sprite;
        private Image filler;
        private Level level;
        private Camera camera;

        public GhostHands(EntityData data, Vector2 offset) : base(data.Position + offset) {
            version = data.Int("version", 0);
            forbiddenDirection = data.Enum<Dir>("forbiddenDirection", Dir.Right);
            counterTriggerValue = data.Float("counterTriggerValue", 20f);
            triggeringRate = data.Float("triggeringRate", 1f);
            recoveryRate = data.Float("recoveryRate", 1f);
            flagEnable = data.String("flagEnable", null);
            flagEnableState = data.Bool("flagEnableState", true);
            flagOnTrigger = data.String("flagOnTrigger", null);
            flagOnTriggerState = data.Bool("flagOnTriggerState", true);
            killsPlayer = data.Bool("killsPlayer", true);

            counter = 0;
            Depth = -1000000;
            triggered = false;
            if (forbiddenDirection == Dir.Left) {
                dirSign = 1;
            } else {
                dirSign = -1;
            }
            targetXPosition = Position.X;
            base.Add(sprite = GFX.SpriteBank.Create("RenleTor_ghosthands"));
            sprite.Color = new Color(0f, 0f, 0f, 0f);
            // (1 + dirSign) / 2 is integer division, giving 1 for Left and 0 for Right, so only
            // with Left forbidden is the sprite shifted one width left of the entity point.
            sprite.Position = new Vector2(-(1 + dirSign) / 2 * sprite.Width, 0f);
            sprite.FlipX = forbiddenDirection == Dir.Right;
            if (version > 0) {
                base.Add(filler = new Image(GFX.Game["objects/RenleTor/ghosthands/blackfiller"]));
                filler.Color = new Color(0f, 0f, 0f, 0f);
                // The filler sits just past the sprite, further into the forbidden side.
                filler.Position = new Vector2(-dirSign * sprite.Width - (1 + dirSign) / 2 * filler.Width, 0f);
            }
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            level = base.SceneAs<Level>();
            camera = level.Camera;
            // TransitionUpdate keeps Update running during room transitions so the fade-out can
            // play.
            AddTag(Tags.TransitionUpdate);
        }

        public override void Update()
        {
            if (version == 0) {
                LegacyUpdate();
                return;
            }
            base.Update();

            // Invisible by default each frame; only the transition fade and the final line make the
            // hands visible.
            float previousAlpha = sprite.Color.A / 255.0f;
            sprite.Color = filler.Color = new Color(0f, 0f, 0f, 0f);
            if (camera == null) {
                return;
            }

            Position.Y = float.Floor(camera.Y); // so snap is barely visible when transitioning mid-air
            if (level.Transitioning) {
                // fancy transition-out fade-out effect
                float alpha = Calc.Approach(previousAlpha, 0f, 0.15f * previousAlpha + 0.05f);
                sprite.Color = new Color(0.5f, 0.5f, 0.5f, 1f) * alpha;
                return;
            }
            if (player == null) {
                // The player is looked up once; when first found, the hands snap to 40 pixels on
                // the forbidden side.
                player = Scene.Tracker.GetEntity<Player>();
                if (player == null) {
                    return;
                }
                Position.X = player.Position.X - dirSign * 40;
            }

            // Only facing counts, not actual movement.
            bool playerIsAccelerating = (player.Facing == Facings.Right && forbiddenDirection == Dir.Right || player.Facing == Facings.Left && forbiddenDirection == Dir.Left);
            bool flagEnabled = string.IsNullOrEmpty(flagEnable) || level.Session.GetFlag(flagEnable) == flagEnableState;
            if (!flagEnabled) {
                triggered = false;
                // counter recovery at a faster rate when the entity is explicitly disabled
                counter = counter * 0.75f - 0.001f;
                if (counter > counterTriggerValue) {
                    counter = counterTriggerValue;
                }
            } else if (playerIsAccelerating && player.InControl || triggered) {
                counter += triggeringRate;
            } else {
                counter -= recoveryRate;
            }
            if (counter < 0) {
                counter = 0;
            } else if (counter > counterTriggerValue && !triggered) {
                triggered = true;
                if (killsPlayer && !player.Dead) {
                    player.Die(dirSign * Vector2.UnitX);
                }
                if (!string.IsNullOrEmpty(flagOnTrigger)) {
                    level.Session.SetFlag(flagOnTrigger, flagOnTriggerState);
                }
            }

            // Dividing by counterTriggerValue + 1 keeps t under 1 at the moment of triggering
            // (above 20/21 ≈ 0.95 with 20). The target runs from 40 pixels away at t 0 to the
            // player's X at t 1, then past it as a triggered counter keeps growing.
            float t = counter / (counterTriggerValue + 1);
            float targetPosition = player.Position.X - dirSign * 40 * (1 - t);
            // entity lerping towards the ideal position
            float handsSpeed = flagEnabled ? float.Clamp(0.1f + 0.9f * t, 0f, 1f) : 0.25f;
            Position.X = float.Lerp(Position.X, targetPosition, handsSpeed);
            // cull for too fast camera warps
            Position.X = float.Clamp(Position.X, camera.Left - 320f, camera.Right + 320f);

            // fade in Madeline's hands, and visibility is hidden when completely offscreen
            if (forbiddenDirection == Dir.Left && Position.X < level.Bounds.Left || forbiddenDirection == Dir.Right && Position.X > level.Bounds.Right) {
                return; // hide off-level and fully transparent ghost hands
            }
            // Full opacity is reached at t 0.8, which is a counter of 16.8 with the default 20.
            sprite.Color = filler.Color = new Color(0.5f, 0.5f, 0.5f, 1f) * float.Clamp(t / 0.8f, 0f, 1f);

        }

        /// <summary>
        /// Version 0 behaviour: the hands ease 10 percent per frame toward targetXPosition, which
        /// is recomputed each frame until triggering. After that, the counter freezes and only
        /// LegacyViolentlyMurderPlayer moves the target.
        /// </summary>
        public void LegacyUpdate() {
            base.Update();
            float speed = 0.1f;
            Position.X = float.Lerp(Position.X, targetXPosition, speed);
            if (level.Transitioning) {
                Position.Y = (float)Math.Floor(camera.Y);
                float alpha = Calc.Approach(sprite.Color.A / 255f, 0f, 0.15f * sprite.Color.A / 255f + 0.05f);
                sprite.Color = new Color(0.5f, 0.5f, 0.5f, 1f) * alpha;
                return;
            }
            if (camera == null) {
                return;
            }
            Position.Y = (float)Math.Floor(camera.Y);
            if (triggered) {
                return;
            }
            // On the frame the player is first found, the hands snap to the resting spot and skip
            // the counter logic.
            if (player == null) {
                player = Scene.Tracker.GetEntity<Player>();
                if (player != null) {
                    Position.X = LegacyCalcTargetPositionNotKillingPlayer();
                }
                return;
            }
            if (player.Dead) {
                return;
            }
            if ((player.Facing == Facings.Right && forbiddenDirection == Dir.Right || player.Facing == Facings.Left && forbiddenDirection == Dir.Left) && player.InControl) {
                counter += triggeringRate;
            } else {
                counter -= recoveryRate;
            }
            if (counter < 0f) {
                counter = 0f;
            } else if (counter > counterTriggerValue) {
                triggered = true;
                Add(new Coroutine(LegacyViolentlyMurderPlayer()));
            }
            targetXPosition = LegacyCalcTargetPositionNotKillingPlayer();
            if (forbiddenDirection == Dir.Left && Position.X < level.Bounds.Left || forbiddenDirection == Dir.Right && Position.X > level.Bounds.Right) {
                sprite.Color = new Color(0f, 0f, 0f, 0f);
                return;
            }
            // Opacity here is linear in the counter, without the 0.8 scaling used by later
            // versions.
            sprite.Color = new Color(0.5f, 0.5f, 0.5f, 1f) * (counter / (counterTriggerValue + 1));
        }

        /// <summary>
        /// Offset -40 + 20t² with t = counter / (counterTriggerValue + 1); with 20 and counter 10,
        /// t ≈ 0.476 gives an offset of about -35.5, on the forbidden side.
        /// </summary>
        private float LegacyCalcTargetPositionNotKillingPlayer() {
            return player.Position.X + dirSign * (-40 + 20 * MathF.Pow(counter / (counterTriggerValue + 1), 2));
        }

        /// <summary>
        /// Starts at speed 20(1 - t²) with t = counterTriggerValue / (counterTriggerValue + 1),
        /// about 1.86 for 20. Speed then approaches 4 by ten times the derived acceleration per
        /// frame, about 0.93 for 20, and the loop stops once a room transition begins.
        /// </summary>
        public IEnumerator LegacyViolentlyMurderPlayer() {
            sprite.Color = new Color(0.5f, 0.5f, 0.5f, 1f);
            float speed = 20 * (1 - MathF.Pow(counterTriggerValue / (counterTriggerValue + 1), 2));
            float acceleration = 20 * (1 - 2 * MathF.Pow(counterTriggerValue / (counterTriggerValue + 1), 2) + MathF.Pow((counterTriggerValue - 1) / (counterTriggerValue + 1), 2));
            float accMultiplier = 10;
            while (!level.Transitioning) {
                yield return null;
                float destX = forbiddenDirection == Dir.Left ? camera.Right - Position.X : Position.X - camera.Left;
                // Each frame, the target moves by the current speed, capped at a fifth of destX,
                // toward the camera position, offset by one sprite width when Left is forbidden.
                targetXPosition = Calc.Approach(targetXPosition, (float)Math.Floor(camera.position.X + (1 + dirSign) / 2 * sprite.Width), Math.Min(speed, 0.2f * destX));
                Position.Y = (float)Math.Floor(camera.Y);
                // Kills once the hands cross the player's X coming from the forbidden side.
                if (!player.Dead && dirSign * Position.X > dirSign * player.Position.X) {
                    player.Die(dirSign * Vector2.UnitX);
                }
                speed = Calc.Approach(speed, 4, acceleration * accMultiplier);
            }
            yield break;
        }
        public enum Dir {
            Right,
            Left
        }
    }
}
