/*
 * Emits projectiles at a steady rate from either a horizontal line or a circle around its
 * position. Update accumulates fractional spawns and, for each whole one, picks a random point and
 * direction from the spawner's own seeded generator and adds a Projectile. Each Projectile
 * integrates its acceleration and speed every frame. It removes itself when its lifetime runs out
 * or its bounding box overlaps a solid, and it kills the player on contact, pushing them away from
 * its centre.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;
using System;

namespace Celeste.Mod.RenleTor.Entities;

[CustomEntity("Renletor/ProjectileSpawner")]
[Tracked(false)]
public class ProjectileSpawner : Entity
{
    public enum SpawnerShape
    {
        Line,
        Circle
    }
    /// <summary>
    /// The fixed seed of 43 means every spawner built this way produces the same sequence of random
    /// offsets.
    /// </summary>
    public System.Random rng;
    public SpawnerShape spawnerShape;
    public float spawnerSize;
    public float startingSpeed;
    public float acceleration;
    public float size;
    private string texturePath;
    public float projectilesPerSecond;
    /// <summary>
    /// Fractional number of projectiles owed; only whole units are spawned.
    /// </summary>
    private float projectileProgress;
    public float lifeTime;

    public ProjectileSpawner(EntityData data, Vector2 offset)
        : base(data.Position + offset)
    {
        Depth = -11457;
        projectileProgress = 0f;

        spawnerShape = data.Enum("spawnerShape", SpawnerShape.Line);
        spawnerSize = data.Float("spawnerSize");
        startingSpeed = data.Float("startingSpeed", 80f);
        acceleration = data.Float("acceleration");
        size = data.Float("size", 4f);
        projectilesPerSecond = data.Float("projectilesPerSecond", 10f);
        lifeTime = data.Float("lifeTime", 1f);
        rng = new System.Random(43);

        texturePath = data.String("texturePath");
    }

    public override void Update()
    {
        base.Update();

        if (Scene == null) return;

        // Example: 10 per second at a 1/60-second frame adds 1/6 per frame, so one projectile
        // appears every sixth frame. A high rate can spawn several in one frame, and a rate of
        // zero or less never spawns.
        projectileProgress += projectilesPerSecond * Engine.DeltaTime;
        while (projectileProgress >= 1f)
        {
            Vector2 position = Position;
            Vector2 speed = Vector2.Zero;
            Vector2 acceleration = Vector2.Zero;

            switch (spawnerShape)
            {
                case SpawnerShape.Line:
                    // On a line, x is spread uniformly across spawnerSize centred on the spawner,
                    // and both motion and acceleration point along +Y.
                    position += Calc.Range(rng, -0.5f, 0.5f) * spawnerSize * Vector2.UnitX;
                    speed = startingSpeed * Vector2.UnitY;
                    acceleration = this.acceleration * Vector2.UnitY;
                    break;

                case SpawnerShape.Circle:
                    // On a circle, the spawn point lies on a ring of radius spawnerSize, and
                    // motion and acceleration point outward along that radius; a negative
                    // acceleration slows or reverses the projectiles.
                    float angle = Calc.Range(rng, 0f, (float)Math.PI * 2f);
                    Vector2 vector = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
                    position += spawnerSize * vector;
                    speed = startingSpeed * vector;
                    acceleration = this.acceleration * vector;
                    break;
            }
            Scene.Add(new Projectile(position, speed, acceleration, size, texturePath, lifeTime));
            // Subtracting one instead of resetting carries the leftover fraction into the next
            // frame.
            projectileProgress--;
        }
    }

    [CustomEntity("Renletor/Projectile")]
    public class Projectile : Entity
    {
        public Vector2 speed;
        public Vector2 acceleration;
        public float lifeTime;

        /// <summary>
        /// This map-placed projectile has no texture; without a lifeTime in its data it lives until
        /// it hits a solid.
        /// </summary>
        public Projectile(EntityData data, Vector2 offset)
            : base(data.Position + offset)
        {
            Depth = -11457;
            speed = data.Vector2("speedX", "speedY");
            acceleration = data.Vector2("accelerationX", "accelerationY");
            // With infinity, the countdown in Update never reaches zero.
            lifeTime = data.Float("lifeTime", float.PositiveInfinity);
            Collider = new Circle(data.Float("size", 1f));
            Add(new PlayerCollider(OnPlayer));
        }

        public Projectile(Vector2 position, Vector2 speed, Vector2 acceleration, float size, string texturePath, float lifeTime = float.PositiveInfinity)
            : base(position)
        {
            Depth = -11457;
            this.speed = speed;
            this.acceleration = acceleration;
            this.lifeTime = lifeTime;

            Collider = new Circle(size);
            Collidable = true;

            // A null texture path leaves the projectile invisible, with only its circle collider.
            if (texturePath != null)
            {
                Image image;
                Add(image = new Image(GFX.Game["objects/projectilespawner/" + texturePath]));
                // Offsetting by half the texture size centres the image on the position.
                image.Position = new Vector2(-image.Width / 2, -image.Height / 2);
            }
            Add(new PlayerCollider(OnPlayer));
        }

        public override void Update()
        {
            base.Update();

            // Speed is updated before position, so this frame's acceleration already affects this
            // frame's movement.
            speed += Engine.DeltaTime * acceleration;
            Position += Engine.DeltaTime * speed;

            lifeTime -= Engine.DeltaTime;
            if (lifeTime <= 0f) RemoveSelf();

            // The solid check swaps in a box with the circle's width and height, centred on the
            // position. It then puts the circle back so the player collider still tests against
            // the circle.
            Collider origin = Collider;
            Collider = new Hitbox(origin.Size.X, origin.Size.Y, -origin.HalfSize.X, -origin.HalfSize.Y);
            if (CollideCheck<Solid>(Position)) RemoveSelf();
            Collider = origin;
        }

        private void OnPlayer(Player player)
        {
            // The death direction points from the projectile to the player; SafeNormalize guards
            // against a zero vector when the two positions coincide.
            player.Die(Calc.SafeNormalize(player.Position - Position));
        }
    }
}
