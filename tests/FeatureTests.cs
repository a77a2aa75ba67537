/*
 * Checks each of the mod's main features end to end by loading the mod, playing scripted maps
 * through the RoomTest helpers, and inspecting entities taken from the level's tracker. Each map
 * is a string of placement lines and "frames N KEYS" lines, usually starting from the shared Floor
 * solid. The tests advance with room.Play and then assert on speeds, death, session flags or
 * switch state. The features covered are module loading, the basketball throw, hoop scoring, ghost
 * hands and projectiles.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.RenleTor;
using Celeste.Mod.RenleTor.Entities;
using Microsoft.Xna.Framework;
using RenleTor.Example;
using Xunit;
using static Celeste.Mod.RenleTor.Entities.ProjectileSpawner;

namespace RenleTor.Tests;

public class FeatureTests : RoomTest {
    [Fact]
    public void TheModuleLoadsWithItsSettingsSessionAndSaveData() {
        // Assert.Same checks that the loader hands back the very instance stored in
        // RenleTorModule.Instance.
        EverestModule module = Everest.LoadMod(Room.ModFolder());

        Assert.Same(module, RenleTorModule.Instance);
        Assert.IsType<RenleTorModuleSettings>(RenleTorModule.Settings);
        Assert.IsType<RenleTorModuleSession>(RenleTorModule.Session);
        Assert.IsType<RenleTorModuleSaveData>(RenleTorModule.SaveData);
    }

    [Fact]
    public void ABallThrownStraightUpLeavesAt200AndFallsBack() {
        // Ball and player share a spot, so fifteen frames holding G come before the one frame
        // holding U and G that throws it.
        Room room = Play(Floor + "Renletor/Basketball 100 172\nplayer 100 172\nframes 15 G\nframes 1 UG");
        Basketball ball = Get<Basketball>(room);

        Assert.Equal(new Vector2(0f, -200f), ball.Speed);
        room.Play(40, "");
        // Forty frames later the ball must be falling while its bottom is still above 161, clear
        // of the floor top at 172.
        Assert.True(ball.Speed.Y > 0f && ball.Bottom < 161f);
    }

    [Fact]
    public void ABallDroppedThroughTheHoopSetsItsFlagAndSwitch() {
        Room room = Play(Court);

        // The court map's hoop names "scored" as its flag, which RuleTests strips to test the
        // flagless case.
        Assert.True(room.Level.Session.GetFlag("scored"));
        Assert.True(Get<Hoop>(room).Switch.Finished);
    }

    [Fact]
    public void GhostHandsKillThePlayerFacingTheForbiddenWayAndSetTheFlag() {
        // With version=1, the player is still alive after twenty frames and dies on the
        // twenty-first, which also sets the flagOnTrigger flag.
        Room room = Play(Floor + "player 100 172\nRenletor/GhostHands 0 0 version=1 flagOnTrigger=caught\nframes 20");
        Player player = Get<Player>(room);

        Assert.False(player.Dead);
        room.Play(1, "");
        Assert.True(player.Dead);
        Assert.True(room.Level.Session.GetFlag("caught"));
    }

    [Fact]
    public void ALineSpawnerShootsDownEverySixFramesAndKillsThePlayer() {
        // A spawner with no attributes fires nothing in five frames; the sixth frame adds one
        // projectile moving down at 80, and six frames later there are two.
        Room room = Play(Floor + "player 100 172\nRenletor/ProjectileSpawner 100 100\nframes 5");
        Player player = Get<Player>(room);

        Assert.Empty(All<Projectile>(room));
        room.Play(1, "");
        Assert.Equal(new Vector2(0f, 80f), Assert.Single(All<Projectile>(room)).speed);
        room.Play(6, "");
        Assert.Equal(2, All<Projectile>(room).Count);
        room.Play(48, "");
        Assert.True(player.Dead);

        // A projectile placed on its own, with no spawner, is enough to kill the player below it.
        Room placed = Play(Floor + "player 100 172\nRenletor/Projectile 100 100 speedY=120 size=4");
        Player target = Get<Player>(placed);
        placed.Play(40, "");
        Assert.True(target.Dead);
    }
}
