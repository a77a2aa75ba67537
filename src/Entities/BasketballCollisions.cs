using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.RenleTor.Entities {
    public partial class Basketball {
        private void OnCollideH(CollisionData data) {
            PlayHitSound();
            ImpactParticles(data.Direction);
            // Bounces back off the wall, losing a Friction share of its speed on both axes, as at
            // the level's side edges.
            Speed.X *= -(1f - Friction);
            Speed.Y *= 1f - Friction;
        }

        private void PlayHitSound() {
            if (hitSoundCooldown <= 0f) {
                Audio.Play("event:/game/05_mirror_temple/crystaltheo_hit_side", Position);
                hitSoundCooldown = 0.1f;
            }
        }

        private void OnCollideV(CollisionData data) {
            // A hard landing has its own sound and cooldown; softer hits use the plain hit sound.
            if (Math.Abs(Speed.Y) > 160f) {
                if (hardVerticalHitSoundCooldown <= 0f) {
                    Audio.Play("event:/game/05_mirror_temple/crystaltheo_hit_ground", Position);
                    hardVerticalHitSoundCooldown = 0.5f;
                }
            } else {
                PlayHitSound();
            }
            ImpactParticles(data.Direction);
            Speed.X *= 1f - Friction;
            // Below 60 px/s a ball comes to rest on the ground, where ground friction takes over;
            // otherwise it bounces back up.
            if (data.Direction.Y > 0f && Speed.Y < 60f) {
                Speed.Y = 0f;
            } else {
                Speed.Y *= -(1f - Friction);
            }
        }
    }
}
