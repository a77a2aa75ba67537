/*
 * Pins the exact numbers and version switches behind each entity's rules. These are the ball
 * colours, the boost from a catch, throw directions, bounce losses, springs, barriers, squishing,
 * hoop direction, ghost-hand timing and projectile shape and lifetime. Most maps start from
 * Thrower and append ball attributes to its last line, then drive the game with "frames" lines and
 * read values frame by frame through Trace.
 */
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod.RenleTor.Entities;
using Microsoft.Xna.Framework;
using RenleTor.Example;
using Xunit;
using static Celeste.Mod.RenleTor.Entities.ProjectileSpawner;

namespace RenleTor.Tests;

public class RuleTests : RoomTest {
    /// <summary>
    /// Extra attributes are appended directly after this string, so the ball line must stay last
    /// for them to land on the ball.
    /// </summary>
    private const string Thrower = Floor + "player 100 172\nRenletor/Basketball 100 172";

    [Fact]
    public void TheBallColourFollowsTheGradientOrTheCustomColour() {
        Room room = Play("Renletor/Basketball 20 100 yeetingPower=-3\nRenletor/Basketball 40 100\nRenletor/Basketball 60 100 yeetingPower=0.25\n"
            + "Renletor/Basketball 80 100 yeetingPower=3\nRenletor/Basketball 100 100 useCustomColor=true customColor=123456");

        // The colours are listed in placement order, and the match relies on All returning balls
        // in that order; customColor=123456 is read as hex, giving red 0x12, green 0x34 and blue
        // 0x56.
        Color[] expected = [new(30, 30, 30), new(255, 127, 39), new(71, 169, 255), Color.White, new(0x12, 0x34, 0x56)];
        Assert.Equal(expected, All<Basketball>(room).Select(ball => ball.Sprite.Color));
    }

    [Fact]
    public void CatchingAMovingBallBoostsThePlayerTheWayTheyHold() {
        // Thrown right at 200 px/s, then caught again two frames later: the boost comes 0.16 s after.
        float FastestRun(string keys) {
            Room room = Play(Thrower + " yeetingPower=1 noGravity=true\nframes 1 G\nframes 1\nframes 1 G\nframes 1\nframes 1 G");
            Player player = Get<Player>(room);
            return Trace(room, 15, keys, () => player.Speed.X).Max();
        }

        // Holding right gives 90 plus 1.5 times the 200 throw, which is 390; holding nothing gives
        // half of 200, which is 100; holding left gives a negative speed.
        Assert.Equal(90f + 1.5f * 200f, FastestRun("R"), 0.01);
        Assert.Equal(0.5f * 200f, FastestRun(""), 0.01);
        Assert.True(FastestRun("L") < 0f);
    }

    [Fact]
    public void ThrowsGoDiagonallyAndOnlyANonLegacyUpThrowPushesThePlayer() {
        // {0} adds ball attributes and {1} sets the keys held on the throwing frame.
        string throwing = Floor + "Renletor/Basketball 100 172{0}\nplayer 100 172\nframes 15 G\nframes 1 {1}";
        Room diagonal = Play(string.Format(throwing, "", "URG"));
        // With up, right and grab held, the ball leaves at (200, -200) plus half the player's own
        // speed.
        Assert.Equal(new Vector2(200f, -200f) + 0.5f * Get<Player>(diagonal).Speed, Get<Basketball>(diagonal).Speed);

        Room legacy = Play(string.Format(throwing, "", "UG"));
        Room pushing = Play(string.Format(throwing, " legacyUpThrow=false", "UG"));
        // The default legacy up throw leaves the player's X speed at 0, while legacyUpThrow=false
        // gives the player 80 and still sends the ball straight up at 200.
        Assert.Equal(0f, Get<Player>(legacy).Speed.X);
        Assert.Equal(80f, Get<Player>(pushing).Speed.X);
        Assert.Equal(new Vector2(0f, -200f), Get<Basketball>(pushing).Speed);
    }

    [Fact]
    public void AThrownBallBouncesOffAWallAndTheLevelSideSlower() {
        Room room = Play(Thrower + " noGravity=true\nsolid 160 100 8 72\nframes 15 G\nframes 30 G");
        Basketball ball = Get<Basketball>(room);

        // The wall returns the 200 throw at 0.9 of its speed, or -180; the level's left side then
        // returns it at 0.9 times 180, which is 162.
        Assert.Equal(new Vector2(-180f, 0f), ball.Speed);
        Assert.Contains("sound event:/game/05_mirror_temple/crystaltheo_hit_side", Output.ToString());
        room.Play(60, "");
        Assert.Equal(162f, ball.Speed.X, 0.01);
    }

    [Fact]
    public void ADroppedBallBouncesLowerEachTimeAndComesToRest() {
        Room room = Play(Floor + "Renletor/Basketball 100 100");
        Basketball ball = Get<Basketball>(room);
        List<float> peaks = new();
        for (int frame = 0; frame < 900; frame++) {
            float rising = ball.Speed.Y;
            room.Play(1, "");
            // A peak is recorded on the frame the vertical speed turns from negative to zero or
            // positive.
            if (rising < 0f && ball.Speed.Y >= 0f) peaks.Add(ball.Y);
        }
        Assert.True(peaks.Count > 3);
        // Y grows downward, so peaks in ascending order mean each bounce tops out no higher than
        // the last.
        Assert.Equal(peaks.OrderBy(y => y), peaks);
        Assert.Equal((172f, Vector2.Zero), (ball.Bottom, ball.Speed));
        Assert.Contains("crystaltheo_hit_ground", Output.ToString());
    }

    [Fact]
    public void SpringsLaunchTheBallUpAndAwayFromTheWall() {
        Room floor = Play(Floor + "Renletor/Basketball 100 150\nspring 100 172");
        Basketball dropped = Get<Basketball>(floor);
        // The most negative Y speed seen after the ball drops onto the floor spring is -160.
        Assert.Equal(-160f, Trace(floor, 30, "", () => dropped.Speed.Y).Min());

        Room wall = Play(Thrower + " noGravity=true\nwallSpringLeft 20 150\nframes 15 G\nframes 1 LG");
        Basketball thrown = Get<Basketball>(wall);
        // The ball is thrown left into the wall spring, and the fastest rightward speed it then
        // reaches is 220.
        Assert.Equal(220f, Trace(wall, 30, "", () => thrown.Speed.X).Max());
    }

    [Fact]
    public void ASeekerBarrierShattersTheBallFromVersion1Only() {
        // The barrier spans x 140 to 156 across the throw's path; version is filled in by
        // string.Format.
        string map = Thrower + " version={0}\nseekerBarrier 140 100 width=16 height=72\nframes 15 G\nframes 20 G";
        Basketball old = Get<Basketball>(Play(string.Format(map, 0)));
        Assert.False(old.Dead);

        Room room = Play(string.Format(map, 1));
        Basketball ball = Get<Basketball>(room);
        // From version 1 the ball is marked dead, stops colliding, plays "explode", and is gone
        // from the scene within 60 frames.
        Assert.True(ball.Dead && !ball.Collidable);
        Assert.Equal("explode", ball.Sprite.CurrentAnimationID);
        room.Play(60, "");
        Assert.Null(ball.Scene);
    }

    [Fact]
    public void AHeldBallIsNotSquishedFromVersion2() {
        // Picks up the ball, adds an 80 by 72 solid over it, and calls OnSquish directly with
        // empty collision data before one frame runs.
        Basketball Squished(int version) {
            Room room = Play(Thrower + $" version={version}\nframes 15 G");
            Basketball ball = Get<Basketball>(room);
            room.Level.Add(new Solid(new Vector2(60f, 100f), 80f, 72f, false));
            ball.OnSquish(new CollisionData());
            room.Play(1, "");
            return ball;
        }

        Assert.False(Squished(2).Dead);
        Basketball crushed = Squished(1);
        Assert.True(crushed.Dead);
        Assert.Null(crushed.Scene);
    }

    [Fact]
    public void TheHoopIgnoresABallFromBelowAndSetsNoEmptyFlag() {
        // The ball is thrown up into a sideways hoop from below, which must neither activate the
        // switch nor set any flag.
        Room below = Play(Floor + "Renletor/Hoop 200 90 rotation=hoopsideways flag=scored\nplayer 200 172\nRenletor/Basketball 200 172\nframes 15 G\nframes 40 UG");
        Assert.False(Get<Hoop>(below).Switch.Activated);
        Assert.Empty(below.Level.Session.Flags);

        // With the flag attribute removed, a score still activates the switch but leaves the
        // session with no flags.
        Room unflagged = Play(Court.Replace(" flag=scored", ""));
        Assert.True(Get<Hoop>(unflagged).Switch.Activated);
        Assert.Empty(unflagged.Level.Session.Flags);
    }

    [Fact]
    public void GhostHandsWaitForTheirFlag() {
        Room room = Play(Floor + "player 100 172\nRenletor/GhostHands 0 0 version=1 flagEnable=gate\nframes 60");
        Player player = Get<Player>(room);

        Assert.False(player.Dead);
        room.Level.Session.SetFlag("gate");
        // Once the gate flag is set, the hands take the same 21 frames to kill as in the feature
        // test.
        room.Play(21, "");
        Assert.True(player.Dead);
    }

    [Fact]
    public void LegacyGhostHandsChaseThePlayerDownAfterTriggering() {
        // The hands' first frame comes before the player is in the room.
        Room room = Play(Floor + "Renletor/GhostHands 0 0 flagOnTrigger=caught\nframes 1\nplayer 100 172\nframes 25");
        Player player = Get<Player>(room);

        Assert.False(player.Dead);
        room.Play(60, "");
        Assert.True(player.Dead);
        // Legacy hands kill only later and leave flagOnTrigger unset.
        Assert.Empty(room.Level.Session.Flags);
    }

    [Fact]
    public void ACircleSpawnerShootsOutwardFromItsRing() {
        Room room = Play("Renletor/ProjectileSpawner 160 90 spawnerShape=Circle spawnerSize=20\nframes 6");
        Projectile projectile = Assert.Single(All<Projectile>(room));

        Vector2 fromCentre = projectile.Position - new Vector2(160f, 90f);
        Assert.Equal(20f, fromCentre.Length(), 0.01);
        // The projectile sits on the radius-20 ring, and its velocity is four times its offset, so
        // its speed is 80, matching the line spawner.
        Assert.True(Vector2.Distance(fromCentre * 4f, projectile.speed) < 0.01f);
    }

    [Fact]
    public void ProjectilesVanishOnSolidsAndWithAge() {
        // The first projectile starts 32 px above the floor at 172, so it hits a solid within the
        // 30 frames that follow.
        Room walled = Play(Floor + "Renletor/ProjectileSpawner 100 140 lifeTime=5\nframes 6");
        Projectile stopped = Assert.Single(All<Projectile>(walled));
        walled.Play(30, "");
        Assert.Null(stopped.Scene);

        Room open = Play("Renletor/ProjectileSpawner 100 20 lifeTime=0.5\nframes 6");
        Projectile aging = Assert.Single(All<Projectile>(open));
        open.Play(25, "");
        // With lifeTime=0.5 in an open room, the projectile survives 25 frames and is removed
        // within the next 10.
        Assert.NotNull(aging.Scene);
        open.Play(10, "");
        Assert.Null(aging.Scene);
    }
}
