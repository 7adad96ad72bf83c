// Stand-in for the game's creatures and players: Character, Humanoid, Player, Tameable, Sadle,
// BaseAI, MonsterAI and their parts. Fields hold state; the methods make the game's own calls
// between each other that the plug-in's patches hook (damage reaches RPC_Damage, the AI update
// reaches UpdateAI and Follow, the player's controls reach the saddle, ...). No game logic beyond.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    private static readonly List<Character> s_characters = new();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_crouchSpeed = 2f, m_walkSpeed = 5f, m_speed = 10f, m_runSpeed = 20f, m_turnSpeed = 300f, m_runTurnSpeed = 300f;
    public float m_acceleration = 1f, m_jumpForce = 10f, m_jumpForceForward, m_jumpForceTiredFactor = 0.7f, m_jumpStaminaUsage = 10f, m_airControl = 0.1f;
    public bool m_canSwim = true;
    public float m_swimDepth = 2f, m_swimSpeed = 2f, m_swimTurnSpeed = 100f, m_swimAcceleration = 0.05f;
    public bool m_tolerateFire, m_tolerateWater = true, m_tolerateSmoke = true, m_tolerateTar;
    public bool m_flying;

    public ZNetView m_nview;
    public Rigidbody m_body;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public BaseAI m_baseAI;

    public float m_slippage;
    public bool m_wallRunning;
    public bool m_sliding;
    public Vector3 m_groundNormal = Vector3.up;
    public Vector3 m_currentVel;
    public Vector3 m_moveDir;
    public Vector3 m_lookDir = Vector3.forward;
    public bool m_run;
    public float m_timeSinceHurt = 999f;
    public int m_jumps;

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<float, bool>("RPC_Heal", RPC_Heal);
        m_nview.Register<bool>("RPC_SetTamed", RPC_SetTamed);
    }

    public virtual void Start() { }

    public virtual void OnDestroy() => s_characters.Remove(this);

    public virtual void FixedUpdate()
    {
        float dt = UnityEngine.Time.fixedDeltaTime;
        m_timeSinceHurt += dt;
        if (m_nview == null || !m_nview.IsOwner() || IsDead()) return;
        UpdateMotion(dt);
    }

    /// <summary>Moves by the move direction; on steep ground the game's slide applies.</summary>
    public void UpdateMotion(float dt)
    {
        float speed = m_run ? m_runSpeed : m_speed;
        Vector3 bodyVel = m_moveDir * speed;
        Vector3 vel = bodyVel;
        ApplySlide(dt, ref vel, bodyVel, m_run);
        m_currentVel = vel;
        if (m_body != null && m_body.isKinematic) return;
        transform.position = transform.position + vel * dt;
        if (m_lookDir.magnitude > 0.01f) transform.rotation = Quaternion.LookRotation(new Vector3(m_lookDir.x, 0f, m_lookDir.z));
    }

    public void ApplySlide(float dt, ref Vector3 currentVel, Vector3 bodyVel, bool running)
    {
        if (m_groundNormal.y >= 0.7f) { m_sliding = false; m_slippage = 0f; return; }
        m_wallRunning = CanWallRun();
        m_sliding = true;
        m_slippage = Mathf.Min(1f, m_slippage + dt);
        currentVel = bodyVel * (1f - m_slippage) + new Vector3(m_groundNormal.x, -1f, m_groundNormal.z) * (m_slippage * m_runSpeed);
    }

    public bool CanWallRun() => false;

    public bool IsPlayer() => this is Player;
    public bool IsDead() => m_nview != null && m_nview.IsValid() && GetHealth() <= 0f;
    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);

    public void SetTamed(bool tamed)
    {
        if (m_nview == null || !m_nview.IsValid() || IsTamed() == tamed) return;
        m_nview.InvokeRPC("RPC_SetTamed", tamed);
    }

    public void RPC_SetTamed(long sender, bool tamed)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("max_health", m_health) : m_health;
    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
    public void SetHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));

    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f) m_nview.InvokeRPC("RPC_Heal", hp, showText);
    }

    public void RPC_Heal(long sender, float hp, bool showText)
    {
        if (m_nview.IsOwner() && !IsDead()) SetHealth(GetHealth() + hp);
    }

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        m_timeSinceHurt = 0f;
        float damage = hit.GetTotalDamage();
        SetHealth(GetHealth() - damage);
        Character attacker = hit.GetAttacker();
        if (m_baseAI != null && attacker != null) m_baseAI.OnDamaged(damage, attacker);
        if (GetHealth() <= 0f) OnDeath();
    }

    public virtual void OnDeath()
    {
        GetComponent<CharacterDrop>()?.OnDeath();
        if (m_nview != null && m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }

    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetHeadPoint() => transform.position + Vector3.up * 2f;
    public BaseAI GetBaseAI() => m_baseAI;
    public Faction GetFaction() => m_faction;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) => m_lookDir = dir;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == Player.m_localPlayer) MessageHud.instance?.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>
    /// This stub always counts the jump and adds upward force, with no check at all, and the force
    /// argument is ignored. The game only lets a character jump when it is on the ground, can move
    /// and has stamina for it.
    /// </summary>
    public void Jump(bool force = false)
    {
        m_jumps++;
        m_currentVel = m_currentVel + Vector3.up * m_jumpForce;
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new("Inventory", null, 8, 4);
    public EffectList m_consumeItemEffects = new();
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_unarmedWeapon;
    public List<GameObject> m_defaultItems = new();
    public Attack m_currentAttack;
    public int m_attacks;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, m_inventory.GetWidth(), m_inventory.GetHeight());
    }

    public override void Start()
    {
        base.Start();
        foreach (GameObject item in m_defaultItems)
        {
            if (item == null) continue;
            ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_dropPrefab = item;
            m_inventory.AddItem(data);
        }
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        CustomFixedUpdate(UnityEngine.Time.fixedDeltaTime);
    }

    public void CustomFixedUpdate(float fixedDeltaTime) => UpdateEquipment(fixedDeltaTime);

    /// <summary>
    /// This stub's empty body does nothing each physics step. The game's humanoid uses this step to
    /// drain durability from equipped items that drain while in use.
    /// </summary>
    public void UpdateEquipment(float dt) { }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_unarmedWeapon;

    /// <summary>
    /// In this stub, any item already in the inventory always goes to the right hand and
    /// triggerEquipEffects is ignored. The game picks the slot from the item's type, unequips what
    /// was there, and can play equip effects.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    /// <summary>
    /// This stub only records the chosen attack and fires the animation trigger. The game also
    /// checks whether an attack is already running, whether the character can attack, and whether
    /// there is enough stamina before it starts one.
    /// </summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        m_currentAttack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        m_attacks++;
        m_zanim?.SetTrigger(secondaryAttack ? "attack_secondary" : "attack");
        return true;
    }

    /// <summary>Using an item on what the player looks at: a tameable creature takes it.</summary>
    public bool TryUseItemOnInteractable(ItemDrop.ItemData item, GameObject hoverObject, bool fromInventoryGui)
    {
        Tameable tameable = hoverObject != null ? hoverObject.GetComponentInParent<Tameable>() : null;
        return tameable != null && tameable.UseItem(this, item);
    }
}

public interface IDoodadController
{
    bool ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
    void OnUseStop(Player player);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();

    public string m_playerName = "Player";
    public bool m_pvp;
    public IDoodadController m_doodadController;
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    public Transform m_attachPoint;
    public bool m_attached;
    public bool m_blocking, m_crouchToggled;
    public Transform m_eye;
    public Skills m_skills = new();

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange) =>
        s_players.Where(p => Vector3.Distance(p.transform.position, point) < maxRange).OrderBy(p => Vector3.Distance(p.transform.position, point)).FirstOrDefault();

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (m_eye == null)
        {
            m_eye = new GameObject("eye").transform;
            m_eye.SetParent(transform, false);
            m_eye.localPosition = Vector3.up * 1.6f;
        }
        if (m_nview != null && m_nview.IsOwner() && m_localPlayer == null) m_localPlayer = this;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>The player's frame: what it looks at and the interact key (E; with LeftShift held, alt).</summary>
    public void Update()
    {
        if (this != m_localPlayer) return;
        if (m_doodadController != null && !IsAttached()) StopDoodadControl();
        UpdateHover();
        if (ZInput.GetKeyDown(KeyCode.E)) Interact(m_hovering, false, ZInput.GetKey(KeyCode.LeftShift));
    }

    /// <summary>The controller's step: the keys become the player's controls.</summary>
    public override void FixedUpdate()
    {
        if (this == m_localPlayer)
        {
            Vector3 move = new Vector3((Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f), 0f,
                (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f));
            SetControls(move, Input.GetKeyDown(KeyCode.Mouse0), Input.GetKey(KeyCode.Mouse0), Input.GetKeyDown(KeyCode.Mouse1),
                Input.GetKey(KeyCode.Mouse1), Input.GetKeyDown(KeyCode.Mouse2), Input.GetKey(KeyCode.Mouse2),
                Input.GetKeyDown(KeyCode.Space), Input.GetKey(KeyCode.LeftControl), Input.GetKey(KeyCode.LeftShift), false);
        }
        base.FixedUpdate();
    }

    /// <summary>
    /// In this stub, the hovered object is simply the nearest other character closer than 3 units,
    /// whichever way the player faces. The game finds it by a ray from the camera, so it can also
    /// be a piece or an item, not only a creature.
    /// </summary>
    public void UpdateHover()
    {
        Character nearest = null;
        float best = 3f;
        foreach (Character character in GetAllCharacters())
        {
            if (character == this) continue;
            float distance = Vector3.Distance(character.transform.position, transform.position);
            if (distance < best) { best = distance; nearest = character; }
        }
        m_hoveringCreature = nearest;
        m_hovering = nearest != null ? nearest.gameObject : null;
    }

    public GameObject GetHoverObject() => m_hovering;

    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null) return;
        Sadle sadle = go.GetComponentInChildren<Sadle>();
        // A saddled creature is used through its saddle: ride, or with alt take the saddle off.
        if (sadle != null && go.GetComponent<Tameable>()?.HaveSaddle() == true) { sadle.Interact(this, hold, alt); return; }
        go.GetComponent<Tameable>()?.Interact(this, hold, alt);
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (IsAttached() && m_doodadController != null)
        {
            if (jump) { AttachStop(); return; }
            m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
            return;
        }
        SetMoveDir(movedir);
        SetRun(run);
        m_blocking = blockHold;
        m_crouchToggled = crouch;
        if (jump) Jump();
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }

    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
        if (shipControl is Sadle sadle) AttachStart(sadle.m_attachPoint, sadle.m_character.gameObject, false, false, false, "attach_horse", Vector3.up);
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        if (attachPoint != null) transform.position = attachPoint.position;
        m_zanim?.SetTrigger(attachAnimation);
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        m_attached = false;
        if (m_attachPoint != null) transform.position = m_attachPoint.position + Vector3.right;
        m_attachPoint = null;
    }

    /// <summary>The controller is let go in the player's frame once the player is no longer attached.</summary>
    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        controller?.OnUseStop(this);
    }

    public bool IsAttached() => m_attached;
    public bool IsRiding() => m_attached && m_doodadController is Sadle;
    public IDoodadController GetDoodadController() => m_doodadController;
    public Skills GetSkills() => m_skills;
    public string GetPlayerName() => m_playerName;
    public bool IsPVPEnabled() => m_pvp;
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed = 11, Pickaxes, WoodCutting, Jump = 100, Sneak, Run, Swim, Ride = 110 }

    public readonly Dictionary<SkillType, float> m_skillLevels = new();
    public float GetSkillFactor(SkillType skill) => (m_skillLevels.TryGetValue(skill, out float level) ? level : 0f) / 100f;
}

public class Tameable : MonoBehaviour
{
    public ZNetView m_nview;
    public Character m_character;
    public MonsterAI m_monsterAI;
    public Sadle m_saddle;
    public ItemDrop m_saddleItem;
    public bool m_commandable = true;
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_startsTamed;
    public EffectList m_tamedEffect = new();
    public EffectList m_petEffect = new();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_saddle == null) m_saddle = GetComponentInChildren<Sadle>(true);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<ZDOID, bool>("Command", RPC_Command);
        m_nview.Register("AddSaddle", RPC_AddSaddle);
        m_nview.Register<bool>("SetSaddle", RPC_SetSaddle);
        if (m_startsTamed) m_character.SetTamed(true);
        SetSaddle(HaveSaddle());
    }

    public void Tame()
    {
        if (!m_nview.IsOwner() || m_character.IsTamed()) return;
        m_character.SetTamed(true);
        m_tamedEffect.Create(transform.position, transform.rotation);
    }

    public bool IsTamed() => m_character.IsTamed();
    public bool IsHungry() => m_nview.IsValid() && UnityEngine.Time.time - m_nview.GetZDO().GetFloat("TameLastFeeding") > m_fedDuration;
    public bool HaveSaddle() => m_saddle != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddle);
    public string GetHoverName() => m_character.GetHoverName();

    public string GetHoverText()
    {
        if (!m_nview.IsValid()) return "";
        string text = GetHoverName();
        if (m_character.IsTamed()) text += " ( Tame, " + GetStatusString() + " )\n[E] Pet";
        else text += " ( Wild )";
        return text;
    }

    public string GetStatusString() => m_character.IsTamed() ? (IsHungry() ? "Hungry" : "Happy") : "Wild";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!m_nview.IsValid() || hold || !m_character.IsTamed()) return false;
        if (alt) return false;
        if (m_commandable) Command(user);
        m_petEffect.Create(transform.position, transform.rotation);
        return true;
    }

    public void Command(Humanoid user, bool message = true) => m_nview.InvokeRPC("Command", user.GetZDOID(), message);

    public void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        Player player = Player.GetAllPlayers().FirstOrDefault(p => p.GetZDOID() == characterID);
        if (player == null || m_monsterAI == null) return;
        if (m_monsterAI.GetFollowTarget() != null)
        {
            m_monsterAI.SetFollowTarget(null);
            m_monsterAI.SetPatrolPoint();
            if (message) player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamestay");
        }
        else
        {
            m_monsterAI.ResetPatrolPoint();
            m_monsterAI.SetFollowTarget(player.gameObject);
            if (message) player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamefollow");
        }
    }

    /// <summary>Giving the saddle item to a tamed creature without one saddles it.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_nview.IsValid() || m_saddleItem == null || !m_character.IsTamed() || HaveSaddle()) return false;
        if (item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name) return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("AddSaddle");
        return true;
    }

    public void RPC_AddSaddle(long sender)
    {
        if (!m_nview.IsOwner() || HaveSaddle()) return;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddle, true);
        m_nview.InvokeRPC("SetSaddle", true);
    }

    public void RPC_SetSaddle(long sender, bool enabled) => SetSaddle(enabled);
    public void SetSaddle(bool enabled) { if (m_saddle != null) m_saddle.gameObject.SetActive(enabled); }

    /// <summary>Called by the saddle when it is taken off: the item drops beside the creature.</summary>
    public bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddle, false);
        m_nview.InvokeRPC("SetSaddle", false);
        if (m_saddleItem != null) Instantiate(m_saddleItem.gameObject, transform.position + Vector3.up, Quaternion.identity);
        return true;
    }
}

public class Sadle : MonoBehaviour, IDoodadController
{
    public enum Speed { NoChange, Stop, Walk, Run, Turn }

    public Character m_character;
    public MonsterAI m_monsterAI;
    public Tameable m_tambable;
    public ZNetView m_nview;
    public Transform m_attachPoint;
    public float m_maxStamina = 100f, m_staminaRegen = 2f, m_staminaRegenHungry = 0.5f, m_runStaminaDrain = 10f;
    public Vector3 m_controlDir;
    public Speed m_speed = Speed.NoChange;
    public float m_rideSkill;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = m_character != null ? m_character.GetComponent<ZNetView>() : null;
        m_tambable = GetComponentInParent<Tameable>();
        m_monsterAI = GetComponentInParent<MonsterAI>();
        if (m_attachPoint == null) m_attachPoint = transform;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestControl", RPC_RequestControl);
        m_nview.Register<long>("ReleaseControl", RPC_ReleaseControl);
        m_nview.Register<bool>("RequestRespons", RPC_RequestRespons);
        m_nview.Register<Vector3>("RemoveSaddle", RPC_RemoveSaddle);
        m_nview.Register<Vector3, int, float>("Controls", RPC_Controls);
    }

    public void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        float dt = UnityEngine.Time.fixedDeltaTime;
        float regen = m_tambable != null && m_tambable.IsHungry() ? m_staminaRegenHungry : m_staminaRegen;
        if (m_speed == Speed.Run && m_controlDir.magnitude > 0.01f) UseStamina(m_runStaminaDrain * dt);
        else SetStamina(Mathf.Min(m_maxStamina, GetStamina() + regen * dt));
        if (!HaveValidUser()) { m_speed = Speed.NoChange; return; }
        m_character.SetMoveDir(m_speed == Speed.Stop ? Vector3.zero : m_controlDir);
        m_character.SetRun(m_speed == Speed.Run && GetStamina() > 0f);
    }

    public string GetHoverText() => HaveValidUser() ? "" : "[E] Ride";
    public Character GetCharacter() => m_character;
    public Component GetControlledComponent() => m_character;
    public Vector3 GetPosition() => transform.position;
    public bool IsValid() => this != null;
    public float GetStamina() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_stamina, m_maxStamina) : 0f;
    public float GetMaxStamina() => m_maxStamina;
    public void SetStamina(float stamina) => m_nview.GetZDO().Set(ZDOVars.s_stamina, stamina);
    public void UseStamina(float v) => SetStamina(Mathf.Max(0f, GetStamina() - v));
    public long GetUser() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user) : 0;
    public bool HaveValidUser() => GetUser() != 0;

    /// <summary>Riding: the player asks for control; alt takes the saddle off.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !m_nview.IsValid() || character is not Player player) return false;
        if (alt)
        {
            m_nview.InvokeRPC("RemoveSaddle", character.transform.position);
            return true;
        }
        if (player.IsAttached()) return false;
        m_nview.InvokeRPC("RequestControl", ZDOMan.instance.m_sessionID);
        return true;
    }

    public void RPC_RequestControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = GetUser() == 0 || GetUser() == playerID;
        if (granted) m_nview.GetZDO().Set(ZDOVars.s_user, playerID);
        m_nview.InvokeRPC(sender, "RequestRespons", granted);
    }

    public void RPC_ReleaseControl(long sender, long playerID)
    {
        if (m_nview.IsOwner() && GetUser() == playerID) m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
    }

    public void RPC_RequestRespons(long sender, bool granted)
    {
        if (granted && Player.m_localPlayer != null) Player.m_localPlayer.StartDoodadControl(this);
    }

    public void OnUseStop(Player player) => m_nview.InvokeRPC("ReleaseControl", ZDOMan.instance.m_sessionID);

    public void RPC_RemoveSaddle(long sender, Vector3 userPoint)
    {
        if (!m_nview.IsOwner() || HaveValidUser()) return;
        m_tambable?.DropSaddle(userPoint);
    }

    public bool ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        Speed speed = block ? Speed.Stop : moveDir.magnitude < 0.01f ? Speed.NoChange : run ? Speed.Run : Speed.Walk;
        Vector3 rideDir = moveDir.magnitude < 0.01f ? Vector3.zero : moveDir;
        float skill = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkills().GetSkillFactor(Skills.SkillType.Ride) : 0f;
        m_nview.InvokeRPC("Controls", rideDir, (int)speed, skill);
        return true;
    }

    public void RPC_Controls(long sender, Vector3 rideDir, int rideSpeed, float skill)
    {
        if (!m_nview.IsOwner()) return;
        m_rideSkill = skill;
        m_controlDir = rideDir;
        if (rideSpeed != (int)Speed.NoChange) m_speed = (Speed)rideSpeed;
    }
}

public class StaticTarget : MonoBehaviour { }

public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason { Damage, Building, Theif }

    public static List<BaseAI> BaseAIInstances { get; } = new();

    public Character m_character;
    public ZNetView m_nview;
    public float m_viewRange = 50f, m_viewAngle = 90f, m_hearRange = 9999f;
    public bool m_mistVision, m_aggravatable, m_avoidFire, m_afraidOfFire, m_avoidWater = true;
    public Vector3 m_spawnPoint;
    public Vector3 m_patrolPoint;
    public bool m_patrol;
    public float m_timeSinceHurt = 99999f;
    public bool m_alerted;
    public bool m_fleeing;
    public Character m_fleeFrom;

    public virtual void Awake()
    {
        BaseAIInstances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
    }

    public virtual void OnDestroy() => BaseAIInstances.Remove(this);

    public void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        float dt = UnityEngine.Time.fixedDeltaTime;
        m_timeSinceHurt += dt;
        UpdateAI(dt);
    }

    public virtual bool UpdateAI(float dt)
    {
        if (m_fleeFrom != null && Flee(dt, m_fleeFrom.transform.position)) return true;
        return AvoidFire(dt, null, m_afraidOfFire);
    }

    public virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        if (m_aggravatable && attacker.IsPlayer()) SetAggravated(true, AggravatedReason.Damage);
        else if (!m_aggravatable && !m_character.IsTamed()) m_fleeFrom = attacker;
        SetAlerted(true);
    }

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        if (fa == fb) return false;
        BaseAI aiA = a.GetBaseAI(), aiB = b.GetBaseAI();
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg)
            return (aiA != null && aiA.IsAggravated() && b.IsPlayer()) || (aiB != null && aiB.IsAggravated() && a.IsPlayer());
        if (a.IsTamed() && b.IsPlayer() || b.IsTamed() && a.IsPlayer()) return false;
        return true;
    }

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    public bool Flee(float dt, Vector3 from)
    {
        Vector3 away = m_character.transform.position - from;
        m_character.SetMoveDir(new Vector3(away.x, 0f, away.z).normalized);
        m_character.SetRun(true);
        m_fleeing = true;
        return true;
    }

    /// <summary>
    /// This stub always returns false, so the creature never turns away from fire and UpdateAI in
    /// BaseAI falls through. The game checks for burning areas near the creature and moves it away
    /// when it finds one.
    /// </summary>
    public bool AvoidFire(float dt, Character moveToTarget, bool superAfraid) => false;

    public Character FindEnemy()
    {
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == m_character || character.IsDead() || !IsEnemy(m_character, character)) continue;
            float distance = Vector3.Distance(character.transform.position, m_character.transform.position);
            if (distance < bestDistance) { best = character; bestDistance = distance; }
        }
        return best;
    }

    public void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        bool run = distance > 10f;
        if (distance < 3f) StopMoving();
        else MoveTo(dt, go.transform.position, 0f, run);
    }

    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 delta = point - transform.position;
        delta = new Vector3(delta.x, 0f, delta.z);
        if (delta.magnitude <= Mathf.Max(dist, 0.1f)) { StopMoving(); return true; }
        m_character.SetMoveDir(delta.normalized);
        m_character.SetLookDir(delta.normalized);
        m_character.SetRun(run);
        return false;
    }

    public void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
        m_character.SetRun(false);
    }

    public bool IsAlerted() => m_alerted;
    public virtual void SetAlerted(bool alert) => m_alerted = alert;
    public bool IsAggravated() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("aggravated");

    public void SetAggravated(bool aggro, AggravatedReason reason)
    {
        if (!m_aggravatable || m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("aggravated", aggro);
    }

    public void SetPatrolPoint()
    {
        m_patrol = true;
        m_patrolPoint = transform.position;
        m_nview.GetZDO().Set(ZDOVars.s_patrol, true);
    }

    public void ResetPatrolPoint()
    {
        m_patrol = false;
        m_nview.GetZDO().Set(ZDOVars.s_patrol, false);
    }
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f, m_maxChaseDistance;
    public bool m_attackPlayerObjects = true, m_enableHuntPlayer, m_circulateWhileCharging = true;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public bool m_sleeping;
    public GameObject m_follow;
    public List<ItemDrop> m_consumeItems = new();

    public override void Awake() => base.Awake();

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) { }
        if (m_sleeping) return true;
        if (m_character is Humanoid humanoid) UpdateTarget(humanoid, dt, out _, out _);
        if (m_follow != null) { Follow(m_follow, dt); return true; }
        if (m_targetCreature != null) { MoveTo(dt, m_targetCreature.transform.position, 2f, true); return true; }
        return true;
    }

    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = canSeeTarget = false;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_targetCreature))) m_targetCreature = null;
        if (m_targetCreature == null) m_targetCreature = FindEnemy();
        canSeeTarget = m_targetCreature != null;
        if (m_targetCreature != null) SetAlerted(true);
    }

    public override void SetAlerted(bool alert) => base.SetAlerted(alert);
    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
    public bool HaveTarget() => m_targetCreature != null || m_targetStatic != null;
}

public class Procreation : MonoBehaviour
{
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public GameObject m_offspring;
    public GameObject m_myPrefab;
    public Character m_character;
    public Tameable m_tameable;

    public void Awake()
    {
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
    }

    public bool ReadyForProcreation() => m_character != null && m_character.IsTamed() && m_tameable != null && !m_tameable.IsHungry();

    /// <summary>The game's check: enough room and a partner near.</summary>
    public bool HasPartner()
    {
        GameObject prefab = m_myPrefab != null ? m_myPrefab : ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
        int total = SpawnSystem.GetNrOfInstances(prefab, transform.position, m_totalCheckRange, false, false);
        int partners = SpawnSystem.GetNrOfInstances(prefab, transform.position, m_partnerCheckRange, false, true);
        return total < m_maxCreatures && partners >= 2;
    }
}

public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public ZNetView m_nview;
    public int m_grown;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    /// <summary>
    /// In this stub, growth is checked every 10 seconds from a fixed start of 10 seconds, and
    /// m_growTime is never read. On the first owner check, the grown prefab replaces this object
    /// whatever its age. The game waits until the creature has lived for m_growTime.
    /// </summary>
    public void Start() => InvokeRepeating(nameof(GrowUpdate), 10f, 10f);

    public void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_grown++;
        if (m_grownPrefab == null) return;
        Instantiate(m_grownPrefab, transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new();

    /// <summary>
    /// In this stub, m_onePerPlayer and m_levelMultiplier are ignored, and each drop is placed
    /// right above the body. The game scales amounts by the creature's level when m_levelMultiplier
    /// is set, and gives one drop per nearby player when m_onePerPlayer is set.
    /// </summary>
    public void OnDeath()
    {
        foreach (Drop drop in m_drops)
            if (drop.m_prefab != null && UnityEngine.Random.value <= drop.m_chance)
                for (int i = 0; i < UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1); i++)
                    Instantiate(drop.m_prefab, transform.position + Vector3.up, Quaternion.identity);
    }
}

public class VisEquipment : MonoBehaviour
{
    public int m_updates;
    /// <summary>
    /// This stub only counts calls. The game rebuilds the attached item models here, so nothing
    /// visible changes when this runs in this stub.
    /// </summary>
    public void UpdateEquipmentVisuals() => m_updates++;
}

public class FootStep : MonoBehaviour
{
    public int m_steps;
    /// <summary>
    /// This stub only counts steps and ignores the foot. The game plays footstep sound and effects
    /// here, chosen from the ground under that foot.
    /// </summary>
    public void OnFoot(Transform foot) => m_steps++;
    public void OnFoot() => OnFoot(transform);
}
