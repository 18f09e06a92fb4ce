/*
 * Runs a spawned keyboard through its behaviours and checks the results. Each test starts the
 * world with World.Start, sometimes passing a settings text. It then places players, spawns the
 * keyboard and advances simulated time with Frames.Run or World.RunUntil. Finally it asserts on
 * the keyboard's state, target, agent speed, sounds, tint and model pose. The State alias keeps
 * the comparisons against the AI's KeyboardState enum short.
 */
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using State = EvilTimKeyboard.EvilTimKeyboardAI.KeyboardState;

namespace EvilTimKeyboard.Tests
{
    /// <summary>What the keyboard does, each through a keyboard that the game spawns.</summary>
    public class KeyboardTests
    {
        [Fact]
        public void Spawn_PreparesTheInstanceWithItsOwnPartsUpToMaxCount()
        {
            World.Start();
            EvilTimKeyboardAI keyboard = World.Spawn();
            // Half a second of frames lets the new instance finish its setup before anything is
            // checked.
            Frames.Run(0.5f);

            Assert.Equal(4, keyboard.enemyHP);
            // The renderer must sit two levels below the keyboard's own root, so its grandparent
            // is checked rather than its parent.
            Assert.Same(keyboard.transform, keyboard.keyboardRenderer.transform.parent.parent);
            Assert.Same(keyboard, keyboard.GetComponentInChildren<EnemyAICollisionDetect>().mainScript);
            Assert.Equal(Plugin.BestiaryNode.creatureFileID, keyboard.GetComponentInChildren<ScanNodeProperties>().creatureScanID);
            // The hover height is checked against a band, because the model bobs a little around
            // its rest height.
            Assert.InRange(keyboard.modelRoot.localPosition.y, 0.2f, 0.4f);
            // Calm, the model turns about its vertical axis by the yaw sway alone.
            float time = Time.time + (float)typeof(EvilTimKeyboardAI).GetField("noiseSeed", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(keyboard);
            // The yaw is recovered from where the rotated forward axis points, measured with
            // Atan2(x, z) around the vertical.
            Vector3 forward = keyboard.modelRoot.localRotation * Vector3.forward;
            // The sway is at most 2.5 degrees either way. A time sum of 0 gives 0 degrees, and
            // about 1.43 (pi/2 over 1.1) gives the full 2.5. The last argument compares to two
            // decimal places.
            Assert.Equal(Mathf.Sin(time * 1.1f) * 2.5f, (float)System.Math.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 2);
            // With the default MaxCount of 2 (see PluginTests), the second spawn succeeds and a
            // third returns null.
            Assert.NotNull(World.Spawn(5f, 5f));
            Assert.Null(World.Spawn(6f, 6f));
        }

        [Fact]
        public void Wandering_MovesAtTheWanderSpeedAndClacksWithoutImmediateRepeats()
        {
            // A one-second clack interval over 12 seconds should give about a dozen clacks. The 9
            // to 14 band leaves room for timing spread.
            World.Start("[Movement]\nNormalClackInterval = 1");
            EvilTimKeyboardAI keyboard = World.Spawn();

            Frames.Run(12f);

            Assert.Equal(State.Wandering, keyboard.CurrentState);
            Assert.Equal(2.3f, keyboard.agent.speed, 3);
            // Leaving the unit circle around the origin shows that the agent really moved while
            // wandering.
            Assert.True(keyboard.transform.position.magnitude > 1f);
            string[] clacks = World.Sounds.ToArray();
            Assert.InRange(clacks.Length, 9, 14);
            Assert.All(clacks, c => Assert.StartsWith("keyboardclack", c));
            // At least two different clips must appear, and the loop below forbids the same clip
            // twice in a row.
            Assert.True(clacks.Distinct().Count() > 1);
            for (int i = 1; i < clacks.Length; i++) Assert.NotEqual(clacks[i - 1], clacks[i]);
        }

        [Fact]
        public void Seeing_ChasesTheNearestPlayerInRangeInViewAndNotBehindAWall()
        {
            StartOfRound round = World.Start();
            // Each of these three players should fail one rule. Far, at 12, is out of range.
            // Behind, at z -4, is out of view. Walled is cut off by the wall from (0.3, 0, 2) to
            // (3, 0, 2), which lies across its line of sight.
            World.Player("Far", 0f, 12f);
            World.Player("Behind", 0f, -4f);
            World.Player("Walled", 1f, 3f);
            round.AddWall(new Vector3(0.3f, 0f, 2f), new Vector3(3f, 0f, 2f));
            EvilTimKeyboardAI keyboard = World.SpawnStanding();

            Frames.Run(0.5f);
            // None of the three is enough to start a chase.
            Assert.Equal(State.Wandering, keyboard.CurrentState);

            // Seen is about 6.3 units away, in front and unobstructed, so it is the only valid
            // target.
            PlayerControllerB seen = World.Player("Seen", -2f, 6f);
            Frames.Run(0.5f);

            Assert.Equal(State.Chasing, keyboard.CurrentState);
            Assert.Same(seen, keyboard.targetPlayer);
            Assert.Contains("keyboardclackAngry", World.Sounds);
            // Chasing brings the angry clack, a looping voice and a reddish tint.
            Assert.True(keyboard.creatureVoice.isPlaying && keyboard.creatureVoice.loop);
            Assert.Equal(new Color(1f, 0.52f, 0.48f).ToString(), World.Tint(keyboard).ToString());
            // The agent is switched on explicitly so that its chase speed can be read. 4.6 times
            // the default multiplier of 1.5 gives 6.9.
            keyboard.agent.enabled = true;
            Frames.Run(0.2f);
            Assert.Equal(4.6f * 1.5f, keyboard.agent.speed, 3);
        }

        [Fact]
        public void BodyWhip_StrikesAPlayerInTheArcOnceASwingThenCoolsDown()
        {
            World.Start();
            PlayerControllerB alice = World.Player("Alice", 0f, 1.5f);
            EvilTimKeyboardAI keyboard = World.SpawnStanding();

            // RunUntil waits for the swing to begin. The extra second lets it finish.
            World.RunUntil(() => keyboard.CurrentState == State.Attacking, 1f);
            Frames.Run(1f);

            // One strike costs 10 of 100 health.
            Assert.Equal(90, alice.health);
            Assert.True(alice.transform.position.z > 3f, "knocked back");
            Assert.Contains("Keyboardattack", World.Sounds);

            // Alice is put back in the arc and her knockback is cleared, so that only the cooldown
            // keeps the next swing from landing.
            alice.transform.position = new Vector3(0f, 0f, 1.5f);
            alice.externalForceAutoFade = Vector3.zero;
            // No second hit lands within 2.2 seconds, but one lands by 3.7 seconds, which brackets
            // the cooldown.
            Frames.Run(2.2f);
            Assert.Equal(90, alice.health);
            Frames.Run(1.5f);
            Assert.Equal(80, alice.health);
        }

        [Fact]
        public void BodyWhip_SparesAPlayerOutsideTheArc()
        {
            World.Start();
            // Bob in front sets off the swing, while Alice at z -1.5 stands behind the keyboard
            // and outside the arc.
            PlayerControllerB alice = World.Player("Alice", 0f, -1.5f);
            World.Player("Bob", 0f, 1.5f);
            EvilTimKeyboardAI keyboard = World.SpawnStanding();

            World.RunUntil(() => keyboard.CurrentState == State.Attacking, 1f);
            Frames.Run(1f);

            Assert.NotEqual(State.Attacking, keyboard.CurrentState);
            Assert.Equal(100, alice.health);
            // No knockback force was applied to her either.
            Assert.Equal(Vector3.zero.ToString(), alice.externalForceAutoFade.ToString());
        }

        [Fact]
        public void Searching_AroundTheLastSightingThenChasingAgainOrCalmingDown()
        {
            // A 360 degree field of view makes sighting depend only on range and walls, not on
            // which way the keyboard faces.
            World.Start("[Detection]\nDetectionFOV = 360");
            PlayerControllerB alice = World.Player("Alice", 0f, 5f);
            EvilTimKeyboardAI keyboard = World.Spawn();
            World.RunUntil(() => keyboard.CurrentState == State.Chasing, 1f);

            // Sixty units away, Alice can no longer be seen, so the chase becomes a search.
            alice.transform.position = new Vector3(0f, 0f, 60f);
            World.RunUntil(() => keyboard.CurrentState == State.Searching, 1f);
            Vector3 lastKnown = new Vector3(0f, 0f, 5f);
            Frames.Run(3f);
            Assert.Equal(State.Searching, keyboard.CurrentState);
            Assert.Null(keyboard.targetPlayer);
            // The search destination stays within 5 units of the last sighting, with 0.01 of float
            // tolerance.
            Assert.True((keyboard.destination - lastKnown).magnitude <= 5.01f);

            // Bob appears 3 units beside the searching keyboard, which is close enough to restart
            // the chase.
            PlayerControllerB bob = World.Player("Bob", keyboard.transform.position.x + 3f, keyboard.transform.position.z);
            World.RunUntil(() => keyboard.CurrentState == State.Chasing, 1f);
            Assert.Same(bob, keyboard.targetPlayer);

            bob.transform.position = new Vector3(0f, 0f, -60f);
            World.RunUntil(() => keyboard.CurrentState == State.Searching, 1f);
            // The second search lasts more than 9 seconds and ends before 10.5, after which the
            // keyboard is calm again.
            Frames.Run(9f);
            Assert.Equal(State.Searching, keyboard.CurrentState);
            Frames.Run(1.5f);
            Assert.Equal(State.Wandering, keyboard.CurrentState);
            Frames.Run(0.5f);
            Assert.False(keyboard.creatureVoice.isPlaying);
            // Calming down stops the voice and returns the tint to white.
            Assert.Equal(Color.white.ToString(), World.Tint(keyboard).ToString());
        }

        [Fact]
        public void Hits_SendItToInvestigateWhileCalmAndKillItAtZeroHP()
        {
            World.Start();
            // Alice stands behind the keyboard at 6 units, so only her hit, not sight, can alert
            // it.
            PlayerControllerB alice = World.Player("Alice", 0f, -6f);
            EvilTimKeyboardAI keyboard = World.SpawnStanding();
            EnemyAICollisionDetect body = keyboard.GetComponentInChildren<EnemyAICollisionDetect>();
            Frames.Run(0.2f);
            Assert.Equal(State.Wandering, keyboard.CurrentState);

            // A one-point hit while calm costs 1 HP (4 to 3) and sends the keyboard to search at
            // the hitter's position.
            body.Hit(1, Vector3.forward, alice, true);
            Frames.Run(0.2f);
            Assert.Equal(3, keyboard.enemyHP);
            Assert.Equal(State.Searching, keyboard.CurrentState);
            Assert.Equal(alice.transform.position.ToString(), keyboard.destination.ToString());
            Assert.True(keyboard.creatureVoice.isPlaying);

            // Three more points bring HP from 3 to 0, which kills it.
            body.Hit(3, Vector3.forward, alice, true);
            Frames.Run(1f);
            Assert.True(keyboard.isEnemyDead);
            // Death plays the attack clip, which PluginTests shows is registered as the death
            // sound.
            Assert.Equal("Keyboardattack", World.Sounds.Last());
            Assert.False(keyboard.creatureVoice.isPlaying);
            // The dead model rests 0.1 up and is shifted forward by half the keyboard's height.
            Assert.Equal(0.1f, keyboard.modelRoot.localPosition.y, 3);
            Assert.Equal(KeyboardModel.Height * 0.5f, keyboard.modelRoot.localPosition.z, 3);
        }

        [Fact]
        public void Stun_HoldsItStillAndBreaksOffTheSwingWithACooldown()
        {
            World.Start();
            PlayerControllerB alice = World.Player("Alice", 0f, 1.5f);
            EvilTimKeyboardAI keyboard = World.Spawn();
            World.RunUntil(() => keyboard.CurrentState == State.Attacking, 1f);
            Frames.Run(0.2f);

            // The two-second stun lands mid-swing. One frame later the swing is broken off and the
            // state is back to Chasing.
            keyboard.SetEnemyStunned(true, 2f);
            Frames.Run(Frames.Step);
            Assert.Equal(State.Chasing, keyboard.CurrentState);
            Vector3 stunnedAt = keyboard.transform.position;
            Frames.Run(1f);
            // While stunned, the keyboard neither moves nor strikes.
            Assert.Equal(stunnedAt.ToString(), keyboard.transform.position.ToString());
            Assert.Equal(100, alice.health);

            Frames.Run(1.8f); // the stun is over, the cooldown is not
            Assert.Equal(100, alice.health);
            // Once both the stun and the cooldown have run out, the next strike lands.
            Frames.Run(1f);
            Assert.Equal(90, alice.health);
        }

        [Fact]
        public void Client_FollowsTheHostsStateTargetAndClampedHoverHeight()
        {
            World.Start();
            // Starting as a client makes the keyboard follow the RPCs below instead of deciding
            // for itself.
            NetworkManager.Singleton.StartClient();
            PlayerControllerB alice = World.Player("Alice", 0f, 3f);
            EvilTimKeyboardAI keyboard = World.Spawn();
            Frames.Run(0.5f);
            Assert.Equal(State.Wandering, keyboard.CurrentState);

            // The host sends a hover height of 7, but the model ends near 3, so the client clamps
            // the value.
            keyboard.SyncHostSettingsClientRpc(7f);
            // The state travels as an int, and the target travels as the player's client id.
            keyboard.SetStateClientRpc((int)State.Chasing, (int)alice.playerClientId);
            keyboard.PlayClackClientRpc(0);
            Frames.Run(0.5f);

            Assert.Equal(State.Chasing, keyboard.CurrentState);
            Assert.Same(alice, keyboard.targetPlayer);
            Assert.InRange(keyboard.modelRoot.localPosition.y, 2.9f, 3.1f);
            // The angry clack from the RPC is the only sound the client made.
            Assert.Equal(new[] { "keyboardclackAngry" }, World.Sounds);
            Assert.Equal(new Color(1f, 0.52f, 0.48f).ToString(), World.Tint(keyboard).ToString());
        }

        [Fact]
        public void Scan_ShowsTheKeyboardAndOpensItsRegisteredBestiaryFile()
        {
            World.Start();
            ScanNodeProperties scan = World.Spawn().GetComponentInChildren<ScanNodeProperties>();

            // Single fails unless exactly one registered enemy's bestiary node has the scanned
            // creature id.
            TerminalNode file = Enemies.spawnableEnemies.Select(e => e.terminalNode).Single(n => n.creatureFileID == scan.creatureScanID);

            Assert.Equal("Evil Tim Keyboard", scan.headerText);
            Assert.Equal("CLACK CLACK CLACK", scan.subText);
            Assert.Same(Plugin.BestiaryNode, file);
            Assert.StartsWith("EVIL TIM KEYBOARD", file.displayText);
        }
    }
}
