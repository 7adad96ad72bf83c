/*
 * Exercises the horses' wild and tamed behaviour in the shared game world. Each test clears the
 * scene and spawns horses through Scene. It then acts on them with direct hits, key presses or
 * field writes, advances frames with Engine.Step, and reads AI, chat and character state. The
 * player object is shared by every test in the "World" collection. So tests that change its pvp
 * flag, equipped item or position either restore them in a finally block or set them again before
 * use. Hit, AI and LastNpcText are the small helpers the tests use to hurt a creature, reach its
 * MonsterAI and read the last chat line.
 */
using System.Linq;
using UnityEngine;
using WildHorses.Registration;
using Xunit;

namespace WildHorses.Tests;

/// <summary>Wild and tamed behaviour: peace, chase, calming, tamed AI, breeding, growth, mounting, footing.</summary>
[Collection("World")]
public class BehaviourTests
{
    /// <summary>
    /// The single scene player. Anything a test writes to it carries into later tests unless it is
    /// put back.
    /// </summary>
    private static Player Player => Scene.Player;

    /// <summary>
    /// Sends the hit through Character.Damage rather than lowering health directly. That way the
    /// rules the tests check, who may hurt whom and what aggravates a horse, are applied on the
    /// game's own damage path. SetAttacker is what lets the struck creature know who hit it.
    /// </summary>
    private static void Hit(Character target, Character attacker, float damage = 1f)
    {
        var hit = new HitData();
        hit.m_damage.m_slash = damage;
        hit.SetAttacker(attacker);
        target.Damage(hit);
    }

    /// <summary>
    /// A direct cast, so it throws InvalidCastException for a character whose base AI is not a
    /// MonsterAI.
    /// </summary>
    private static MonsterAI AI(Character character) => (MonsterAI)character.GetBaseAI();

    /// <summary>
    /// Null when no NPC text has been shown yet. Tests compare it against a list of lines because
    /// any one of several may be said.
    /// </summary>
    private static string LastNpcText => Chat.instance.m_npcTexts.LastOrDefault();

    [Fact]
    public void AWildHorseIsNoOnesEnemyUntilAggravated()
    {
        Scene.Clear();
        Character horse = Scene.Spawn("wh_horse_white_wild", new Vector3(0f, 0f, 8f));
        // Five frames give the AI time to pick a target if it were going to; it must pick none.
        Engine.Step(5);
        Assert.Null(AI(horse).m_targetCreature);
        Assert.False(BaseAI.IsEnemy(horse, Player));

        // One hit of the default 1 damage is enough; a single frame later the horse is aggravated
        // and targets its attacker.
        Hit(horse, Player);
        Engine.Step();
        Assert.True(AI(horse).IsAggravated());
        Assert.Same(Player, AI(horse).m_targetCreature);
    }

    [Fact]
    public void AggravatedHorsesFollowTheFactionRule()
    {
        Scene.Clear();
        Character a = Scene.Spawn("wh_horse_white_wild", new Vector3(20f, 0f, 0f));
        Character b = Scene.Spawn("wh_horse_black_wild", new Vector3(25f, 0f, 0f));
        // Undead is a different faction from the horses', so only the aggravation state decides
        // the first two checks.
        b.m_faction = Character.Faction.Undead;
        Hit(a, Player);
        // Only a is aggravated here; the enemy rule needs both horses aggravated.
        Assert.False(BaseAI.IsEnemy(a, b)); // b is not aggravated
        Hit(b, Player);
        Assert.True(BaseAI.IsEnemy(a, b));
        // With both still aggravated but back in the same faction, neither side counts the other
        // as an enemy.
        b.m_faction = Character.Faction.AnimalsVeg;
        Assert.False(BaseAI.IsEnemy(a, b));
        Assert.False(BaseAI.IsEnemy(b, a));
    }

    [Fact]
    public void APlayerWithoutPvpHurtsATamedHorseOnlyWithTheButcherKnife()
    {
        Scene.Clear();
        Character horse = Scene.SpawnTamed();
        Character other = Scene.Spawn("wh_horse_black_wild", new Vector3(10f, 0f, 0f));
        // Baseline health; each later check subtracts the 10-damage hits that landed, so 20 and 30
        // are running totals.
        float health = horse.GetHealth();
        // The player without pvp and without the knife does no damage at all, while the wild
        // horse's hit lands in full.
        Hit(horse, Player, 10f);
        Assert.Equal(health, horse.GetHealth());
        Hit(horse, other, 10f);
        Assert.Equal(health - 10f, horse.GetHealth());

        ItemDrop.ItemData knife = ObjectDB.instance.GetItemPrefab("KnifeButcher").GetComponent<ItemDrop>().m_itemData.Clone();
        Player.GetInventory().AddItem(knife);
        try
        {
            // With the butcher knife equipped, the player's hit lands even though pvp is off.
            Player.EquipItem(knife);
            Hit(horse, Player, 10f);
            Assert.Equal(health - 20f, horse.GetHealth());
            // Clearing m_rightItem unequips the knife without going through the inventory. The
            // next hit then lands only because pvp is on.
            Player.m_rightItem = null;
            Player.m_pvp = true;
            Hit(horse, Player, 10f);
            Assert.Equal(health - 30f, horse.GetHealth());
        }
        finally
        {
            // Restores the shared player even if an assertion above failed, so later tests start
            // without pvp or the knife.
            Player.m_pvp = false;
            Player.m_rightItem = null;
            Player.GetInventory().RemoveItem(knife);
        }
    }

    [Fact]
    public void AnAggravatedHorseGivesUpBeyondItsMaxChaseDistance()
    {
        Scene.Clear();
        Character horse = Scene.Spawn("wh_horse_white_wild", new Vector3(0f, 0f, 5f));
        // The chase limit is 30 m. The player is then moved to z = -45, 50 m from the horse's
        // spawn point at z = 5.
        AI(horse).m_maxChaseDistance = 30f;
        Hit(horse, Player);
        Engine.Step();
        Player.transform.position = new Vector3(0f, 0f, -45f);
        Engine.Step(50);
        // Giving up is not immediate: after 50 frames past the limit the horse still targets the
        // player.
        Assert.Same(Player, AI(horse).m_targetCreature);

        Engine.Step(150);
        // By 200 frames the horse has dropped aggravation, target and alert together, and has said
        // one of its give-up lines.
        Assert.False(AI(horse).IsAggravated());
        Assert.Null(AI(horse).m_targetCreature);
        Assert.False(AI(horse).IsAlerted());
        Assert.Contains(LastNpcText, new[] { "You're too far... I give up.", "I'm going back home now.", "This isn't worth it anymore...", "Fine, you win. I'm tired." });
    }

    [Fact]
    public void AnAggravatedHorseEatsFoodNearbyAndCalmsDown()
    {
        Scene.Clear();
        Character horse = Scene.Spawn("wh_horse_white_wild", new Vector3(0f, 0f, 5f));
        Hit(horse, Player);
        // A raspberry 10 m away and a piece of wood 1 m away must both still exist after a frame.
        // The first is too far and the second is not food, so neither calms the horse.
        GameObject far = Object.Instantiate(ZNetScene.instance.GetPrefab("Raspberry"), new Vector3(10f, 0f, 5f), Quaternion.identity);
        GameObject wood = Object.Instantiate(ZNetScene.instance.GetPrefab("Wood"), new Vector3(1f, 0f, 5f), Quaternion.identity);
        Engine.Step();
        Assert.True(AI(horse).IsAggravated());
        Assert.True(far != null && wood != null);

        // A raspberry placed 1 m to the horse's right is eaten within one frame. Unity's
        // overloaded == reports the destroyed object as null, which is what the next assert relies
        // on.
        GameObject food = Object.Instantiate(ZNetScene.instance.GetPrefab("Raspberry"), horse.transform.position + Vector3.right, Quaternion.identity);
        Engine.Step();
        Assert.True(food == null);
        Assert.False(AI(horse).IsAggravated());
        Assert.Null(AI(horse).m_targetCreature);
        Assert.Contains(LastNpcText, new[] { "You're forgiven, don't hit me again...", "Okay, I'll calm down now...", "That was tasty! I'm not angry anymore.", "Fine, you win this time..." });
    }

    /// <summary>A wild horse of an enemy faction, aggravated by the player, far behind him.</summary>
    private static Character AggravatedEnemy()
    {
        // Spawned 25 m behind the player, given another faction and hit, so it is aggravated. That
        // makes it a valid enemy under the faction rule for an aggravated tamed horse.
        Character enemy = Scene.Spawn("wh_horse_black_wild", new Vector3(0f, 0f, -25f));
        enemy.m_faction = Character.Faction.Undead;
        Hit(enemy, Player);
        return enemy;
    }

    [Fact]
    public void ATamedFollowingHorseIsNotAlertedAndTakesNoTargetUnlessHurt()
    {
        Scene.Clear();
        Character horse = Scene.SpawnTamed();
        MonsterAI ai = AI(horse);
        // Pressing the interact key on the tamed horse sets it to follow the player.
        Scene.Press(KeyCode.E);
        Assert.Same(Player.gameObject, ai.GetFollowTarget());
        Character enemy = AggravatedEnemy();

        // While following and unhurt, aggravation by building does not make it flee, SetAlerted
        // has no effect, and it takes no target.
        ai.SetAggravated(true, BaseAI.AggravatedReason.Building);
        Assert.False(ai.Flee(Engine.FrameTime, enemy.transform.position));
        ai.SetAlerted(true);
        Assert.False(ai.IsAlerted());
        Engine.Step();
        Assert.Null(ai.m_targetCreature);

        // Once the enemy has hit it, the same aggravation call leads to targeting the enemy, being
        // alerted and fleeing from it.
        Hit(horse, enemy);
        ai.SetAggravated(true, BaseAI.AggravatedReason.Building);
        Engine.Step();
        Assert.Same(enemy, ai.m_targetCreature);
        Assert.True(ai.IsAlerted());
        Assert.True(ai.Flee(Engine.FrameTime, enemy.transform.position));
    }

    [Fact]
    public void ATamedHorseFindsEnemiesWhenFreeOrWhenItsFollowedPlayerOrRiderWasJustHurt()
    {
        Scene.Clear();
        Character horse = Scene.SpawnTamed();
        MonsterAI ai = AI(horse);
        var tameable = horse.GetComponent<Tameable>();
        Character enemy = AggravatedEnemy();
        // The horse is made aggravated before each FindEnemy check so that only the follow, stay
        // and riding state changes between checks.
        ai.SetAggravated(true, BaseAI.AggravatedReason.Building);
        Assert.Same(enemy, ai.FindEnemy());

        // The first interact sets following. A following horse ignores the enemy until its
        // followed player has been hit.
        tameable.Interact(Player, false, false); // follow
        Assert.Null(ai.FindEnemy());
        Hit(Player, enemy);
        Assert.Same(enemy, ai.FindEnemy());
        // The second interact sets staying. Right after it, FindEnemy returns none even though the
        // player was hurt a moment ago.
        tameable.Interact(Player, false, false); // stay
        Assert.Null(ai.FindEnemy());

        // The AddSaddle RPC saddles the horse; interacting with its saddle then mounts the player.
        horse.GetComponent<ZNetView>().InvokeRPC("AddSaddle");
        tameable.m_saddle.Interact(Player, false, false);
        Assert.True(Player.IsRiding());
        Assert.Same(enemy, ai.FindEnemy());
        // After 160 frames the rider's hurt no longer counts as recent, so a riding horse again
        // finds no enemy.
        Engine.Step(160);
        ai.SetAggravated(true, BaseAI.AggravatedReason.Building);
        Assert.Null(ai.FindEnemy());
        Player.Heal(1f);
    }

    [Fact]
    public void ReadyHorsesOfOtherColoursInRangeArePartners()
    {
        Scene.Clear();
        Character white = Scene.SpawnTamed("wh_horse_white_wild");
        Character black = Scene.SpawnTamed("wh_horse_black_wild", 3f);
        foreach (Character horse in new[] { white, black })
            horse.GetComponent<ZNetView>().GetZDO().Set("TameLastFeeding", Time.time);
        Assert.True(white.GetComponent<Procreation>().HasPartner());

        black.transform.position += Vector3.forward * 5f; // 6 m away: past the partner range
        Assert.False(white.GetComponent<Procreation>().HasPartner());
        black.transform.position -= Vector3.forward * 5f;
        // Back within range, so only hunger decides the result below.
        black.GetComponent<ZNetView>().GetZDO().Set("TameLastFeeding", Time.time - 1000f); // hungry: not ready
        Assert.False(white.GetComponent<Procreation>().HasPartner());
    }

    [Fact]
    public void PreventJuvenilesFromGrowingUpKeepsAFoalAFoal()
    {
        Scene.Clear();
        // The setting is global, so its old value is saved here and restored in the finally block.
        bool prevent = Config.PreventGrowth.Value;
        try
        {
            Config.PreventGrowth.Value = true;
            Character foal = Scene.Spawn("wh_horse_foal_white_wild", new Vector3(10f, 0f, 0f));
            // With growth prevented, 520 frames go by and the foal still exists.
            Engine.Step(520);
            Assert.True(foal != null);

            Config.PreventGrowth.Value = false;
            // Once prevention is off, within 500 frames the foal object is destroyed and an adult
            // white horse exists. Unity names spawned instances with a "(Clone)" suffix.
            Engine.Step(500);
            Assert.True(foal == null);
            Assert.Contains(Character.GetAllCharacters(), c => c.name == "wh_horse_white_wild(Clone)");
        }
        finally { Config.PreventGrowth.Value = prevent; }
    }

    [Fact]
    public void APlayerOnTopOfAHorseCannotMountIt()
    {
        Scene.Clear();
        Character horse = Scene.SpawnTamed();
        horse.GetComponent<ZNetView>().InvokeRPC("AddSaddle");
        // The sound sources are counted before the attempt, so the check further down sees only
        // the one sound this refusal adds.
        int sounds = Object.FindObjectsOfType<AudioSource>().Count(a => a.name == "sfx_wh_horse_alerted(Clone)");
        // Two metres up puts the player on top of the horse rather than beside it.
        Player.transform.position = new Vector3(0f, 2f, 0f);
        Scene.Press(KeyCode.E);
        Assert.False(Player.IsRiding());
        Assert.Equal("You can't mount from on top! Get down first!", Scene.LastMessage);
        // The refusal is visible on the horse as well: its stomp animation flag is set and an
        // alerted sound plays.
        Assert.True(horse.GetComponentInChildren<Animator>().GetBool("attack_stomp"));
        Assert.Equal(sounds + 1, Object.FindObjectsOfType<AudioSource>().Count(a => a.name == "sfx_wh_horse_alerted(Clone)"));

        // The same key press from ground level mounts normally.
        Player.transform.position = Vector3.zero;
        Scene.Press(KeyCode.E);
        Assert.True(Player.IsRiding());
    }

    [Fact]
    public void ATamedHorseDoesNotSlideOnSlopesAndCanWallRun()
    {
        Scene.Clear();
        Character tamed = Scene.SpawnTamed();
        Character wild = Scene.Spawn("wh_horse_black_wild", new Vector3(10f, 0f, 0f));
        foreach (Character horse in new[] { tamed, wild })
        {
            // This ground normal is unit length (0.8² + 0.6² = 1) and tilted about 53° from
            // straight up. That slope makes the wild horse slide.
            horse.m_groundNormal = new Vector3(0.8f, 0.6f, 0f);
            horse.SetMoveDir(Vector3.forward);
        }
        Engine.Step();
        // On that slope the tamed horse keeps its full forward velocity with no sliding and may
        // wall-run; the wild horse does neither.
        Assert.False(tamed.m_sliding);
        Assert.Equal(Vector3.forward * tamed.m_speed, tamed.m_currentVel);
        Assert.True(tamed.CanWallRun());
        Assert.True(wild.m_sliding);
        Assert.NotEqual(Vector3.forward * wild.m_speed, wild.m_currentVel);
        Assert.False(wild.CanWallRun());
    }
}
