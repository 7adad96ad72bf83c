/*
 * Runs a daily rest cycle for one creature, on the network owner only. Each frame Update compares
 * the environment's day fraction with the window set by Initialize. Inside the window it finds the
 * nearest matching piece within restRadius, runs the creature to it, puts it to sleep through
 * Sleep, and regenerates health and armor. Outside the window it releases the creature back to its
 * normal AI. Resting and manual-wakeup state live in the ZDO, so IsResting, and the MonsterAI
 * UpdateAI prefix that calls it, see the same value on every peer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WildHorses.Patches.Creature.AI {
  public class Rest: MonoBehaviour {
    /// <summary>
    /// Keys are stable hashes of fixed strings, so every peer reads and writes the same ZDO
    /// entries.
    /// </summary>
    private static readonly int ZDO_RESTING = "RestBehavior_Resting".GetStableHashCode();
    private static readonly int ZDO_REST_TARGET = "RestBehavior_Target".GetStableHashCode();
    private static readonly int ZDO_MANUAL_WAKEUP = "RestBehavior_ManualWakeup".GetStableHashCode();

    private BaseAI                                     baseAI               = null;
    private WildHorses.Patches.Creature.Systems.Armor  armorBuffer;
    private float                                      armorRegen;
    private Character                                  character            = null;
    private bool                                       hasReachedRestPiece;
    private float                                      healthRegen;
    private bool                                       isResting            = false;
    /// <summary>
    /// Starting at -999 lets the first throttled check pass at once; the throttles below only
    /// record the time.
    /// </summary>
    private float                                      lastLogTime          = -999f;
    private float                                      lastMoveLogTime      = -999f;
    private float                                      lastStartFailLogTime = -999f;
    private MonsterAI                                  monsterAI;
    private ZNetView                                   nview                = null;
    private float                                      restEndTime;
    private string                                     restPiecePrefab      = null;
    private Piece                                      restPiece;
    private float                                      restRadius           = 50f;
    private float                                      restStartTime;
    private UnityEngine.GameObject                     savedFollowTarget;
    private float                                      staminaRegen;
    private Tameable                                   tameable             = null;

    void Awake() {
      this.character    = GetComponent<Character>();
      this.tameable     = GetComponent<Tameable>();
      this.baseAI       = GetComponent<BaseAI>();
      this.monsterAI    = GetComponent<MonsterAI>();
      this.nview        = GetComponent<ZNetView>();
      this.armorBuffer  = GetComponent<WildHorses.Patches.Creature.Systems.Armor>();
    }

    /// <summary>
    /// Only the owner runs the cycle; other peers learn the state through the ZDO.
    /// </summary>
    void Update() {
      if (!this.nview || !this.nview.IsValid() || !this.nview.IsOwner()) return;
      
      float currentDayFraction = EnvMan.instance.GetDayFraction();
      bool isRestTime = IsRestTime(currentDayFraction);
      bool manualWakeup = this.nview.GetZDO().GetBool(ZDO_MANUAL_WAKEUP, false);
      
      // If manually woken up and it's still rest time, stay awake until cycle ends
      if (manualWakeup && isRestTime) {
        if (this.isResting) {
          StopResting();
        }
        return;
      }
      
      // If manual wakeup flag is set but it's no longer rest time, clear it
      if (!isRestTime && manualWakeup) {
        this.nview.GetZDO().Set(ZDO_MANUAL_WAKEUP, false);
      }
      
      // Normal rest cycle handling
      if (!this.isResting && isRestTime && !manualWakeup) {
        StartResting();
      } else if (this.isResting && !isRestTime) {
        StopResting();
      }

      if (this.isResting) {
        // Every frame re-verify asleep state and movement direction
        if (Sleep.CanSleep(gameObject) && Sleep.IsAsleep(this.character) && !this.hasReachedRestPiece) {
          // Not at rest spot, force wake and move along
          Sleep.WakeUp(this.character, sendRpc: false);
        }

        // Run resting behavior every frame
        UpdateResting();
      }
    }

    /// <summary>
    /// Must run before the cycle does anything useful. With defaults of 0 and 0, IsRestTime is
    /// always true but restPiecePrefab is null, so no piece ever matches and resting never starts.
    /// </summary>
    public void Initialize(float startTime, float endTime, string piecePrefab, 
                       float healthRegenRate, float staminaRegenRate, float armorRegenRate, float radius = 50f) {
      this.restStartTime = startTime;
      this.restEndTime = endTime;
      this.restPiecePrefab = piecePrefab;
      this.healthRegen = healthRegenRate;
      this.staminaRegen = staminaRegenRate;
      this.armorRegen = armorRegenRate;
      this.restRadius = radius;
    }

    /// <summary>
    /// Times are day fractions. With start 0.2 and end 0.4, 0.3 is rest time. With start 0.8 and
    /// end 0.2 the window wraps past midnight, so 0.9 and 0.1 count but 0.5 does not.
    /// </summary>
    private bool IsRestTime(float currentTime) {
      if (this.restStartTime < this.restEndTime) {
        return currentTime >= this.restStartTime && currentTime <= this.restEndTime;
      } else {
        return currentTime >= this.restStartTime || currentTime <= this.restEndTime;
      }
    }

    /// <summary>
    /// Without a matching piece in range the creature stays awake and nothing is written to the
    /// ZDO.
    /// </summary>
    private void StartResting() {
      // Don't start resting if no rest piece is available
      this.restPiece = FindNearestRestPiece();
      if (this.restPiece == null) {
        if (Time.time - lastStartFailLogTime >= 5f) {
          lastStartFailLogTime = Time.time;
        }
        return; // Stay awake if no rest piece available
      }

      this.isResting = true;
      this.hasReachedRestPiece = false;
      this.nview.GetZDO().Set(ZDO_RESTING, true);
      // The piece's position is published so other code can read where the creature is heading.
      this.nview.GetZDO().Set(ZDO_REST_TARGET, this.restPiece.transform.position);

      if (Sleep.IsAsleep(this.character)) {
        Sleep.WakeUp(this.character, sendRpc: false);
      }

      if (this.monsterAI != null) {
        // The follow target is saved and cleared so following does not pull the creature away from
        // the bed. StopResting restores it.
        this.savedFollowTarget = this.monsterAI.GetFollowTarget();
        this.monsterAI.SetFollowTarget(null);
        this.monsterAI.m_sleeping = false;
        this.monsterAI.m_targetCreature = null;
        this.monsterAI.m_targetStatic = null;

        // A kinematic body would ignore the move direction set in UpdateResting, so physics is
        // re-enabled with zero velocity.
        if (this.character.m_body != null && this.character.m_body.isKinematic) {
          this.character.m_body.isKinematic = false;
          this.character.m_body.linearVelocity = Vector3.zero;
        }
      }
    }

    /// <summary>
    /// Undoes StartResting and clears the piece, so the next window searches again.
    /// </summary>
    private void StopResting() {
      this.isResting = false;
      this.hasReachedRestPiece = false;
      this.nview.GetZDO().Set(ZDO_RESTING, false);

      // Clear any residual movement/path state
      this.character.SetMoveDir(Vector3.zero);
      this.character.SetRun(false);

      // Wake up if still asleep
      if (Sleep.CanSleep(gameObject) && Sleep.IsAsleep(this.character)) {
        Sleep.WakeUp(this.character, sendRpc: false);
      }

      if (this.monsterAI != null) {
        // Clear sleep flag
        this.monsterAI.m_sleeping = false;
        // Resetting the patrol point makes the AI start from where it now stands rather than from
        // an older point.
        this.monsterAI.ResetPatrolPoint();

        if (this.character.m_body != null) {
          if (this.character.m_body.isKinematic) {
            this.character.m_body.isKinematic = false;
            this.character.m_body.linearVelocity = Vector3.zero;
          }
        }

        // Restore follow target
        this.monsterAI.SetFollowTarget(this.savedFollowTarget);
        this.savedFollowTarget = null;
      }

      this.restPiece = null;
    }

    private void UpdateResting() {
      // The rest ends if the piece has been destroyed or deactivated.
      if (this.restPiece == null || !this.restPiece.gameObject.activeInHierarchy) {
        StopResting();
        return;
      }

      float distance = Vector3.Distance(transform.position, this.restPiece.transform.position);

      // Wandering or being pushed beyond restRadius also ends the rest, e.g. 60 m away with the
      // default 50.
      if (distance > this.restRadius) {
        StopResting();
        return;
      }

      // Beyond 3 m the creature runs toward the piece; within 3 m it stops and sleeps. With radius
      // 50, 20 m means running and 2 m means sleeping.
      if (distance > 3f) {
        // Too far from bed - walk back
        this.hasReachedRestPiece = false;

        if (Time.time - lastMoveLogTime >= 3f) {
          lastMoveLogTime = Time.time;
        }

        // Force wake up and movement
        if (Sleep.IsAsleep(this.character)) {
          Sleep.WakeUp(this.character, sendRpc: false);
        }

        Vector3 toBed = (this.restPiece.transform.position - transform.position).normalized;
        this.character.SetMoveDir(toBed);
        this.character.SetRun(true);
        this.character.SetLookDir(toBed);
      } else {
        // Close enough - stop and sleep
        if (!this.hasReachedRestPiece) {
          // Movement is zeroed only on arrival, not on every frame spent near the piece.
          this.hasReachedRestPiece = true;
          this.character.SetMoveDir(Vector3.zero);
          this.character.SetRun(false);
        }

        bool isAsleep = Sleep.IsAsleep(this.character);
        bool canActuallySleep = Sleep.CanSleep(gameObject);

        // Sleep.CanSleep gates the attempt; a creature that cannot sleep still stays put and
        // heals.
        if (!isAsleep) {
          if (canActuallySleep) {
            // Attempt to put to sleep
            Sleep.PutToSleep(this.character);
            if (Time.time - lastLogTime >= 5f) {
              lastLogTime = Time.time;
            }
          } else {
            // Cannot sleep right now
            if (Time.time - lastLogTime >= 5f) {
              lastLogTime = Time.time;
            }
          }
        }

        // Regenerate while resting if asleep or just heal slowly even if awake
        if (this.character != null && this.character.GetHealth() < this.character.GetMaxHealth()) {
          // Regen is per second scaled by frame time. A rate of 2 at 60 fps adds about 0.033
          // health per frame, whether the creature is asleep or awake.
          this.character.Heal(this.healthRegen * Time.deltaTime, false);
        }

        // Armor regeneration
        if (this.armorBuffer != null) {
          this.armorBuffer.RestoreArmor(this.armorRegen * Time.deltaTime);
        }
      }
    }

    /// <summary>
    /// This only stops the rest. Unless the ZDO manual-wakeup flag is also set, the owner's next
    /// Update starts resting again while still inside the window.
    /// </summary>
    public void PlayerOverride() {
      if (this.isResting) {
        // Player interaction forces temporary wake
        StopResting();
      }
    }

    private Piece FindNearestRestPiece() {
      Piece nearest = null;
      float minDistance = float.MaxValue;

      // Get all pieces in radius and filter by prefab name
      List<Piece> pieces = new List<Piece>();
      Piece.GetAllPiecesInRadius(transform.position, this.restRadius, pieces);
      
      foreach (Piece piece in pieces) {
        if (piece == null) continue;
        // Only the clone suffix is removed, so the name must equal restPiecePrefab exactly.
        string pieceName = piece.gameObject.name.Replace("(Clone)", "");

        // Check if this piece matches our rest piece prefab
        if (pieceName != this.restPiecePrefab) {
          continue;
        }

        // Piece is valid, find nearest
        float distance = Vector3.Distance(piece.transform.position, transform.position);
        // A strict less-than keeps the first piece found when two are at equal distance.
        if (distance < minDistance && distance <= this.restRadius) {
          minDistance = distance;
          nearest = piece;
        }
      }

      return nearest;
    }

    public bool IsResting() {
      // Reads the ZDO rather than the local field, so this is valid on non-owners. It returns
      // false while the view is missing or invalid.
      if (!this.nview || !this.nview.IsValid()) return false;
      return this.nview.GetZDO().GetBool(ZDO_RESTING, false);
    }
  }
}
