/*
 * Drives the plug-in through whole games, one test for each job, by way of the Session from
 * SessionTest: a test sets config entries with Set, starts a game with Start (alone, as host, or
 * joined to a Peer by its Port), advances with Run, RunUntil or WaitFor, then checks the log, the
 * config file and the girl and players. A Peer, given config text and arguments, is the other end
 * of the network and is disposed when its using block ends.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// <summary>One test for each job of the plug-in, run as the example runs it.</summary>
public class JobTests : SessionTest
{
    [Fact]
    public void Loading_binds_the_settings_applies_every_patch_and_loads_the_sounds()
    {
        string log = Session.LoadLog;
        Assert.Contains("GhostGirlNowWePlay loaded.", log);
        Assert.Equal(14, Regex.Matches(log, "Patched ").Count);
        Assert.DoesNotContain("Could not find", log);
        Assert.DoesNotContain("failed", log);
        Assert.Equal(16, Regex.Matches(log, @"Sound loaded: \w+\.ogg").Count);
        // Counts config entries written with a description: a '## ' heading line, one or more '#'
        // lines, then 'key = value' on a line of its own.
        Assert.Equal(13, Regex.Matches(File.ReadAllText(Session.CfgFile), @"^## \S.*\n(#.*\n)+\w+ = \S+$", RegexOptions.Multiline).Count);
    }

    [Fact]
    public void Settings_are_clamped_and_a_client_uses_the_hosts()
    {
        Assert.Contains("HideSeconds = 180\n", File.ReadAllText(Session.CfgFile));
        using (var host = new Peer("[Build-up]\nWaitMultiplier = 0.3\nSightingsToPlay = 1\n[Hide and seek]\nHideSeconds = 33\n", "--players", "2"))
        {
            var f = Session.Start("--join", "--port", host.Port.ToString());
            Session.WaitFor(() => Session.Log.Contains("Round 1:"));
            Assert.Contains("Using the host's settings.", Session.Log);
            // The host's WaitMultiplier of 0.3 gives 6 s; in the next test 0.5 gives 10, so the
            // unshortened wait is 20 s.
            Assert.Equal(6f, f.Girl.hauntInterval, 3);
            Assert.Contains("You noticed her (1 of 1).", Session.Log);
            Assert.Contains("You have 33 s.", Session.Log);
        }
    }

    [Fact]
    public void Waits_are_shortened_but_never_under_five_seconds()
    {
        Session.Set("Build-up", "WaitMultiplier", 0.5f);
        var f = Session.Start();
        Session.Run(0.1f);
        Assert.Equal(10f, f.Girl.hauntInterval, 3);
        Session.Set("Build-up", "WaitMultiplier", 0.1f);
        f = Session.Start();
        Session.Run(0.1f);
        // 0.1 of 20 s would be 2 s, which the five-second floor raises to 5.
        Assert.Equal(5f, f.Girl.hauntInterval, 3);
    }

    [Fact]
    public void The_chase_starts_on_the_chosen_sighting_and_not_before()
    {
        Session.Set("Build-up", "SightingsToPlay", 4);
        Session.Set("Build-up", "WaitMultiplier", 0.1f);
        var f = Session.Start();
        Session.RunUntil(() => f.Girl.timesSeenByPlayer == 3);
        // After the third sighting ends she is still in state 0; only the fourth, the configured
        // one, moves her to state 1.
        Session.RunUntil(() => !f.Girl.staringInHaunt);
        Assert.Equal(0, f.Girl.currentBehaviourStateIndex);
        Session.RunUntil(() => f.Girl.currentBehaviourStateIndex == 1);
        Assert.Equal(4, f.Girl.timesSeenByPlayer);
    }

    [Fact]
    public void She_never_appears_outside_and_moves_to_a_player_inside_after_the_grace_time()
    {
        Session.Set("Build-up", "WaitMultiplier", 0.1f);
        Session.Set("Interior only", "OutsideGraceSeconds", 5f);
        var f = Session.Start();
        f.Players[0].isInsideFactory = false;
        Session.RunUntil("Nobody is inside the facility - she waits.");
        // Past the 5 s grace she still has not stared and still haunts player 0, as nobody else is
        // controlled yet.
        Session.Run(5f);
        Assert.Equal(0, f.Girl.timesStared);
        Assert.Same(f.Players[0], f.Girl.hauntingPlayer);
        f.Players[1].isPlayerControlled = true;
        // Once player 1 is controlled she moves to them within 2 s, and the network object's owner
        // becomes client 1.
        Session.RunUntil(() => f.Girl.hauntingPlayer == f.Players[1], 2f);
        Assert.Equal(1ul, f.Girl.NetworkObject.OwnerClientId);
    }

    [Fact]
    public void The_chase_pauses_speeds_up_holds_inside_and_ends_outside_without_a_kill()
    {
        var f = Session.Chasing();
        var me = f.Players[0];
        f.Girl.agent.Warp(me.transform.position + Vector3.forward * 30f);
        Vector3 start = f.Girl.transform.position;
        // 3.9 s in she has not moved; a second later she has, at more than 5.25, which is 1.5
        // times the agent's default 3.5.
        Session.Run(3.9f);
        Assert.Equal(start, f.Girl.transform.position);
        Session.Run(1f);
        Assert.True(f.Girl.agent.speed > 5.25f && f.Girl.transform.position != start);
        Assert.True(f.Girl.heartbeatMusic.pitch > 1f);
        SoundManager.Instance.SetDiageticMixerSnapshot(0, 1f);
        Assert.Equal(1, SoundManager.Instance.currentMixerSnapshotID);
        // Touching the player with the chase timer at zero leaves her in state 1 and the player
        // alive.
        f.Girl.chaseTimer = 0f;
        f.Girl.OnCollideWithPlayer(me.GetComponent<Collider>());
        Session.Run(0.1f);
        Assert.Equal(1, f.Girl.currentBehaviourStateIndex);
        Assert.False(me.isPlayerDead);
        me.isInsideFactory = false;
        Session.Run(0.1f);
        Assert.Equal(0, f.Girl.currentBehaviourStateIndex);
    }

    [Fact]
    public void Caught_drops_the_items_and_holds_the_player_through_the_blackout()
    {
        var f = Session.Caught();
        var me = f.Players[0];
        Assert.Equal(0, me.itemsHeld);
        // Every input handler of the player, found by name; there must be 13, and while caught
        // none of them records an action.
        var inputs = typeof(PlayerControllerB).GetMethods().Where(m => m.Name.EndsWith("_performed")).ToList();
        Assert.Equal(13, inputs.Count);
        inputs.ForEach(input => input.Invoke(me, null));
        Assert.Empty(me.actionsPerformed);
        me.walkVelocity = Vector3.back;
        Vector3 start = me.transform.position;
        // For 15 s a set walking velocity moves nothing and Round 1 begins; half a second later
        // movement and input work again.
        Session.Run(15f);
        Assert.Equal(start, me.transform.position);
        Assert.Contains("Round 1:", Session.Log);
        Session.Run(0.5f);
        Assert.NotEqual(start, me.transform.position);
        inputs[0].Invoke(me, null);
        Assert.Single(me.actionsPerformed);
    }

    [Fact]
    public void A_round_hides_her_out_of_sight_with_giggles_and_no_picking_up()
    {
        var f = Session.Caught();
        var me = f.Players[0];
        Session.RunUntil("Round 1:");
        Vector3 her = f.Girl.transform.position;
        // She hides 12 to 66.6 units away, with 2.5 of slack, and the line from the camera to a
        // point above her must hit something.
        Assert.InRange(Vector3.Distance(her, me.transform.position), 12f - 2.5f, 66.6f + 2.5f);
        Assert.True(Physics.Linecast(me.gameplayCamera.transform.position, her + Vector3.up, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore));
        me.BeginGrabObject();
        Assert.Equal(0, me.itemsHeld);
        Session.RunUntil("Half time");
        Assert.Contains("You have 180 s.", Session.Log);
        // Half time of the default 180 s comes after 90 s, with 15 giggles logged by then.
        Assert.Equal(15, Regex.Matches(Session.Log, "Giggle").Count);
    }

    [Fact]
    public void Found_fast_she_plays_again_found_slowly_she_moves_on_or_leaves()
    {
        // Found after 5 s she plays again; after 46 s she moves to a second controlled player, or
        // with none is destroyed, which compares equal to null.
        Session.FoundAfter(5f);
        Session.RunUntil("Round 2:");
        Assert.Contains("One more round!", Session.Log);
        var f = Session.FoundAfter(46f);
        f.Players[1].isPlayerControlled = true;
        Session.RunUntil(() => f.Girl.hauntingPlayer == f.Players[1]);
        Assert.Contains("You've found me... for now", Session.Log);
        f = Session.FoundAfter(46f);
        Session.RunUntil(() => f.Girl == null);
    }

    [Fact]
    public void Times_up_or_leaving_during_a_round_ends_in_the_finale_and_death()
    {
        Session.Set("Hide and seek", "HideSeconds", 20f);
        var f = Session.Caught();
        Session.RunUntil(() => f.Players[0].isPlayerDead);
        Assert.Matches("(?s)Time's up!.*She appears near you.*She got you.", Session.Log);
        f = Session.Caught();
        Session.RunUntil("Round 1:");
        // Leaving the facility mid-round loses at once, and death still follows within 25 s.
        f.Players[0].isInsideFactory = false;
        Session.Run(0.1f);
        Assert.Contains("You left the facility during her game - you lose.", Session.Log);
        Session.RunUntil(() => f.Players[0].isPlayerDead, 25f);
        Assert.Contains("Time's up!", Session.Log);
    }

    [Fact]
    public void A_player_in_her_game_is_ignored_by_monsters_and_turrets_on_host_and_client()
    {
        var f = Session.Start();
        // Outside her game all four checks see the player; once caught, none does, and on a client
        // likewise for Player2.
        Assert.All(Seen(f.Players[0]), Assert.True);
        f = Session.Caught();
        Assert.All(Seen(f.Players[0]), Assert.False);
        using (var host = new Peer("[Build-up]\nWaitMultiplier = 0.1\nSightingsToPlay = 1\n", "--players", "2"))
        {
            f = Session.Start("--join", "--port", host.Port.ToString());
            Session.WaitFor(() => Session.Log.Contains("Player2 is in her game"));
            Assert.All(Seen(f.Players[1]), Assert.False);
        }
    }

    // Whether a monster and a turret in front of the player, looking at them, target or see them.
    private static bool[] Seen(PlayerControllerB player)
    {
        var monster = new GameObject("Bracken").AddComponent<FlowermanAI>();
        var turret = new GameObject("Turret").AddComponent<Turret>();
        foreach (var t in new[] { monster.transform, turret.transform })
        {
            t.position = player.transform.position + Vector3.forward * 5f;
            t.rotation = Quaternion.LookRotation(Vector3.back);
        }
        return new[] { monster.PlayerIsTargetable(player), monster.CheckLineOfSightForPlayer() == player, monster.CheckLineOfSightForClosestPlayer() == player, turret.CheckForPlayersInLineOfSight() == player };
    }

    [Fact]
    public void Only_the_haunted_players_client_reports_her_game_and_the_hosts_switch_reaches_a_client()
    {
        var f = Session.Start();
        var rogue = Session.Rogue(false);
        Session.WaitFor(() => rogue.IsConnectedClient);
        ulong girl = f.Girl.NetworkObject.NetworkObjectId;
        // Game and GiveUp from a client that is not the haunted player's must change nothing:
        // player 0 stays targetable and haunted.
        Session.Send(rogue, 0, "GhostGirlNowWePlay.Game", girl, true);
        Session.Send(rogue, 0, "GhostGirlNowWePlay.GiveUp", girl, true);
        bool answered = false;
        rogue.CustomMessagingManager.RegisterNamedMessageHandler("GhostGirlNowWePlay.Settings", (sender, reader) => answered = true);
        Session.Send(rogue, 0, "GhostGirlNowWePlay.SettingsRequest", 0, 0);
        // Waiting for the settings answer gives the host time to handle the two messages sent
        // before it.
        Session.WaitFor(() => answered);
        Assert.True(f.Girl.PlayerIsTargetable(f.Players[0]));
        Assert.Same(f.Players[0], f.Girl.hauntingPlayer);
        f.Players[1].isPlayerControlled = true;
        f.Girl.hauntingPlayer = f.Players[1];
        Session.Send(rogue, 0, "GhostGirlNowWePlay.Game", girl, true);
        Session.WaitFor(() => !f.Girl.PlayerIsTargetable(f.Players[1]));
        rogue.Shutdown();
        Object.Destroy(rogue.gameObject);

        Session.Set("Interior only", "OutsideGraceSeconds", 5f);
        using (var client = new Peer("", "--join"))
        {
            f = Session.Start("--players", "2", "--port", client.Port.ToString());
            f.Players[0].isInsideFactory = true;
            // Choosing while player 0 is inside, then moving them out, lets the 5 s grace hand her
            // to the client's player and ownership to client 1.
            f.Girl.ChoosePlayerToHaunt();
            f.Players[0].isInsideFactory = false;
            Session.WaitFor(() => client.Log.Contains("She is haunting Player2 (that's you)."));
            Assert.Equal(1ul, f.Girl.NetworkObject.OwnerClientId);
        }
    }

    [Fact]
    public void With_DebugLog_off_no_event_is_logged()
    {
        Session.Set("Debug", "DebugLog", false);
        Session.Set("Build-up", "WaitMultiplier", 0.1f);
        var f = Session.Start();
        Session.RunUntil(() => f.Girl.timesSeenByPlayer == 2);
        Assert.DoesNotContain("[Ghost Girl]", Session.Log);
    }
}
