/*
 * These tests drive the shared Session fixture through scripted game states or through a rogue
 * network peer, step the simulation until a condition or a log line appears, then check positions,
 * Session.Log text or raw message contents. Each test sets up its own state before running, so no
 * test relies on another.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// <summary>The rules the jobs rest on, where a fault would hide.</summary>
public class RuleTests : SessionTest
{
    [Fact]
    public void The_host_writes_each_setting_where_the_client_reads_it()
    {
        // values and keys are parallel arrays. The boxed type of each value picks the int or float
        // overload of Set here, and it also picks how that slot is read back from the message.
        var values = new object[] { 0.25f, 2, 7f, 11f, 3f, 99f, 50f, 8f, 42, 33f };
        var keys = new[] { "Build-up.WaitMultiplier", "Build-up.SightingsToPlay", "Interior only.OutsideGraceSeconds", "Chase.ChaseMaxSpeed", "Chase.ChaseTeleportSeconds", "Hide and seek.HideSeconds", "Hide and seek.HideMaxDistance", "Hide and seek.HintEverySeconds", "Hide and seek.OneMoreRoundChance", "Hide and seek.SpotDistance" };
        for (int i = 0; i < keys.Length; i++)
        {
            string[] key = keys[i].Split('.');
            if (values[i] is int n)
                Session.Set(key[0], key[1], n);
            else
                Session.Set(key[0], key[1], (float)values[i]);
        }
        Session.Start();
        var rogue = Session.Rogue(false);
        var sent = new List<object>();
        // The handler reads one value per entry of values, in the same order and of the same type.
        // If the host writes a setting in a different position or with a different type, the
        // values read here will not match.
        rogue.CustomMessagingManager.RegisterNamedMessageHandler("GhostGirlNowWePlay.Settings", (sender, reader) =>
        {
            foreach (var v in values)
            {
                if (v is int)
                {
                    reader.ReadValueSafe(out int n);
                    sent.Add(n);
                }
                else
                {
                    reader.ReadValueSafe(out float f);
                    sent.Add(f);
                }
            }
        });
        Session.WaitFor(() => rogue.IsConnectedClient);
        Session.Send(rogue, 0, "GhostGirlNowWePlay.SettingsRequest", 0, 0);
        // The handler fills sent in a single call, so any nonzero count means the whole reply has
        // been read.
        Session.WaitFor(() => sent.Count > 0);
        rogue.Shutdown();
        // The comparison is element by element on boxed values, so an int 2 that came back as a
        // float 2 would fail.
        Assert.Equal(values, sent);
    }

    [Fact]
    public void She_catches_only_at_the_players_height()
    {
        var f = Session.Chasing();
        var me = f.Players[0];
        // At 2 units of height, a distance under 2.1 leaves at most about 0.64 units of horizontal
        // gap, since sqrt(2.1² − 2²) ≈ 0.64. She is right beside the player yet must not catch.
        me.transform.position += Vector3.up * 2f;
        Session.RunUntil(() => Vector3.Distance(f.Girl.transform.position, me.transform.position) < 2.1f);
        Session.Run(1f);
        Assert.DoesNotContain("Caught you!", Session.Log);
        // At 1.9 units of height the catch has to happen within 10 seconds.
        me.transform.position += Vector3.up * -0.1f;
        Session.RunUntil(() => Session.Log.Contains("Caught you!"), 10f);
    }

    [Fact]
    public void With_no_hidden_node_in_range_she_searches_wider_then_gives_up()
    {
        var f = Session.Caught();
        f.Players[0].transform.position = new Vector3(0f, 0f, -70f);
        Session.RunUntil("Round 1:");
        // The upper bound is 99.9 plus 2.5 units of slack.
        Assert.InRange(Vector3.Distance(f.Girl.transform.position, f.Players[0].transform.position), 66.6f, 99.9f + 2.5f);
        f = Session.Caught();
        // At 200 units nothing is in range, so she must give up without starting a round.
        f.Players[0].transform.position = new Vector3(0f, 0f, -200f);
        Session.RunUntil("No hiding spot found - no game this time.");
        Assert.DoesNotContain("Round 1:", Session.Log);
    }

    [Fact]
    public void When_the_best_hiding_spots_cannot_be_walked_to_she_takes_a_lesser_one()
    {
        var f = Session.Caught();
        // Three spots close behind pillars, on ledges off the floor, and three farther back on it.
        f.Girl.allAINodes = new[] { new Vector3(9f, 1.5f, 41.5f), new Vector3(-9f, 1.5f, 41.5f), new Vector3(9f, 1.5f, 59.5f), new Vector3(9f, 0f, 46f), new Vector3(-9f, 0f, 46f), new Vector3(9f, 0f, 64f) }
            .Select(p => new GameObject("AINode") { transform = { position = p } }).ToArray();
        Session.RunUntil("Round 1:");
        // A y of 0 means she picked one of the floor spots, not one of the ledges.
        Assert.Equal(0f, f.Girl.transform.position.y);
    }

    [Theory]
    [InlineData(0, "for now")]
    [InlineData(100, "One more round!")]
    public void Found_between_15_and_45_seconds_the_chance_decides(int chance, string said)
    {
        Session.Set("Hide and seek", "OneMoreRoundChance", chance);
        Session.FoundAfter(30f);
        Assert.Contains(said, Session.Log);
    }

    [Fact]
    public void A_haunt_message_with_a_player_index_out_of_range_is_dropped()
    {
        var host = Session.Rogue(true);
        var f = Session.Start("--join", "--port", host.Port.ToString());
        // The count of 2 is the rogue host plus the game that joined it.
        Session.WaitFor(() => host.ConnectedClientsIds.Count == 2);
        // Indices 2 and −1 lie outside the two players, so only the last message, index 1, may
        // take effect.
        foreach (int index in new[] { 2, -1, 1 })
            Session.Send(host, 1, "GhostGirlNowWePlay.Haunt", f.Girl.NetworkObject.NetworkObjectId, index);
        Session.WaitFor(() => f.Girl.hauntingPlayer != null);
        host.Shutdown();
        Object.Destroy(host.gameObject);
        Assert.Same(f.Players[1], f.Girl.hauntingPlayer);
        Assert.Single(Regex.Matches(Session.Log, "She is haunting"));
        Assert.DoesNotContain("Exception", Session.Log);
    }

    [Fact]
    public void Unseen_in_the_chase_she_jumps_closer_but_not_too_close()
    {
        var f = Session.Chasing();
        var me = f.Players[0];
        me.transform.rotation = Quaternion.LookRotation(Vector3.back);
        // The player faces back, so placing her 50 units forward puts her out of sight.
        f.Girl.agent.Warp(me.transform.position + Vector3.forward * 50f);
        float before = 0f;
        Session.RunUntil(() =>
        {
            bool jumped = Session.Log.Contains("Teleported closer");
            // before keeps updating until the jump is logged, so it holds her last distance before
            // the teleport.
            before = jumped ? before : Vector3.Distance(f.Girl.transform.position, me.transform.position);
            return jumped;
        }, 8.1f);
        // After the jump she must be at least 6 units from the player and at least 3 units closer
        // than before.
        Assert.InRange(Vector3.Distance(f.Girl.transform.position, me.transform.position), 6f, before - 3f);
    }
}
