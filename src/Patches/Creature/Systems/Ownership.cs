/*
 * Keeps a per-creature owner record (a player ID string plus display name) in the networked data
 * of tamed creatures whose prefab names are in the managed set, and uses it to control who may
 * mount, interact with or see the custom name of those creatures. An owner is recorded when a
 * creature becomes tamed (the nearest player) or on the first command given to a tamed creature
 * that has no owner; admins can change or clear it through console commands. These commands write
 * directly when this peer is the server or owns the creature's ZDO. Otherwise they broadcast a
 * prefixed RPC that only the server applies, and only for an admin sender. RPC handlers are
 * attached to network views from the scene's prefab list and from each tameable creature's Start,
 * and a set of registered ZDOIDs guards against attaching them twice. The mount and interact
 * checks, and IsOwner, let everything through when the Ownership config setting is off.
 */
namespace WildHorses.Patches.Creature.Systems;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using static WildHorses.WildHorsesPlugin;

/// <summary>
/// Systems for managing ownership of creatures.
/// </summary>
public static class Ownership
{
    // Helper method to get Steam ID
    public static string GetPlayerSteamId(Player player)
    {
        // A null player yields an empty string, which every caller treats as having no ID:
        // AssignOwnership stops, and the comparisons cannot match a recorded non-empty owner.
        if (player == null) return string.Empty;
        else if (player != Player.m_localPlayer)
        {
            // Another player's ID is the platform user that the network's player list gives for
            // that character, written as the local user's would be. A player not listed has none.
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                // Players are matched by their character's ZDOID, so a character that is not yet
                // in the network player list falls through to the empty result below.
                if (info.m_characterID == player.GetZDOID())
                    return Splatform.PlatformManager.DistributionPlatform.Platform.ToString() == "Steam" ? info.m_userInfo.m_id.m_userID : info.m_userInfo.m_id.ToString();
            }
            return string.Empty;
        }
        else
        {
            // If any of the platform calls below throws, the character's display name is returned
            // in place of a platform ID. An ID recorded on such a peer is then a name and only
            // matches that same name.
            try
            {
                // The local player: the Steam branch runs only when the platform's name is
                // exactly "Steam". Any other platform uses its own user ID.
                return Splatform.PlatformManager.DistributionPlatform.Platform.ToString() == "Steam" ? Steamworks.SteamUser.GetSteamID().ToString() : ((Splatform.IUser)Splatform.PlatformManager.DistributionPlatform.LocalUser).PlatformUserID.ToString();
            }
            catch
            {
                return player.GetPlayerName();
            }
        }
    }

    // Core method to handle ownership assignment
    public static void AssignOwnership(Character creature, Player player)
    {
        // Creatures or players that are missing, and creatures without a ZDO, are ignored silently
        // and leave any existing record untouched.
        if (creature == null || player == null) return;
        ZDO zdo = creature.m_nview?.GetZDO();
        if (zdo == null) return;

        // An empty ID aborts the assignment, so a player who cannot be resolved never overwrites
        // the current owner with a blank value.
        string playerSteamId = GetPlayerSteamId(player);
        if (string.IsNullOrEmpty(playerSteamId)) return;

        zdo.Set("tamed_owner_steamid", playerSteamId);
        zdo.Set("tamed_owner_name", player.GetPlayerName());
        // Takes ZDO ownership for this session, which makes this peer the authority for the
        // creature. The data revision is not bumped here, so TransferOwnership bumps it after
        // calling this.
        zdo.SetOwner(ZDOMan.instance.m_sessionID);
    }

    // Find the creature the player is looking at or closest tameable creature
    private static Character FindTargetCreature(Player player)
    {
        // Four methods are tried in order and the first that returns a creature wins. Each one
        // accepts only a Character that has a Tameable component and passes ShouldManageCreature.
        if (player == null) return null;
        else
        {
            // method 1: existing hover-based detection
            GameObject hoverObj = player.GetHoverObject();
            if (hoverObj != null)
            {
                Character hoverChar = hoverObj.GetComponentInParent<Character>();
                if (hoverChar != null && hoverChar.TryGetComponent<Tameable>(out var hoverTameable) && ShouldManageCreature(hoverChar))
                {
                    return hoverChar;
                }
            }

            // method 2: primary raycast
            Ray ray = new Ray(player.m_eye.position, player.m_eye.forward);
            // Only colliders on these three character layers are hit, so terrain and buildings do
            // not block or absorb the ray.
            int layerMask = LayerMask.GetMask("character", "character_net", "character_ghost");
            // A thin ray from the eye along the view direction reaches up to 10 m. The hover check
            // above was tried first.
            if (Physics.Raycast(ray, out RaycastHit hit, 10f, layerMask))
            {
                Character hitChar = hit.collider.GetComponentInParent<Character>();
                if (hitChar != null && hitChar.TryGetComponent<Tameable>(out var hitTameable) && ShouldManageCreature(hitChar))
                {
                    return hitChar;
                }
            }

            // method 3: sphereCast if regular raycast fails
            if (Physics.SphereCast(ray, 1f, out hit, 8f, layerMask))
            {
                // A sphere of radius 1 m swept up to 8 m catches creatures that the thin ray
                // narrowly missed. The hit variable is reused from the raycast.
                Character scChar = hit.collider.GetComponentInParent<Character>();
                if (scChar != null && scChar.TryGetComponent<Tameable>(out var scTameable) && ShouldManageCreature(scChar))
                {
                    return scChar;
                }
            }

            // method 4: find closest managed and tameable creature in front of player
            Vector3 playerPos = player.transform.position;
            Vector3 playerForward = player.transform.forward;
            Character closestTameable = null;
            float closestDist = float.MaxValue;

            // As a last resort, every loaded character is scanned. This uses the body's facing
            // from transform.forward, not the eye direction used by the casts.
            foreach (Character creature in Character.GetAllCharacters())
            {
                if (creature == null || !creature.TryGetComponent<Tameable>(out var tameableComp))
                    continue;

                if (creature == player)
                    continue;

                // check if creature is managed - skip if not
                if (!ShouldManageCreature(creature))
                    continue;

                // The direction is normalised, so the dot product is the cosine of the angle
                // between facing and creature. Above 0.5 means within 60 degrees to either side:
                // straight ahead gives 1, and a creature at 90 degrees gives 0 and is skipped.
                Vector3 toCreature = (creature.transform.position - playerPos).normalized;
                float dot = Vector3.Dot(playerForward, toCreature);

                if (dot > 0.5f) // creature is somewhat in front of player
                {
                    // Distance is measured from the body position. A creature is kept only if it
                    // is strictly under 8 m and nearer than the best found so far.
                    float dist = Vector3.Distance(playerPos, creature.transform.position);
                    if (dist < 8f && dist < closestDist) // within interaction range - greater range
                    {
                        closestDist = dist;
                        closestTameable = creature;
                    }
                }
            }

            // This is null when no method found a managed tameable creature, and the console
            // commands then report that nothing was found.
            return closestTameable;
        }
    }

    // Verify ownership before allowing interaction
    public static bool IsOwner(Character creature, Player player)
    {
        // With the Ownership setting off, every player counts as the owner; this takes priority
        // over the null checks below.
        if (!WildHorses.Registration.Config.Ownership.Value) return true;
        else if (creature == null || player == null) return false;
        else
        {
            ZDO zdo = creature.m_nview?.GetZDO();
            // A creature that is not tamed, or that has no ZDO, has no owner, so nobody is treated
            // as its owner.
            if (zdo == null || !zdo.GetBool("tamed", false)) return false;
            else
            {
                string ownerId = zdo.GetString("tamed_owner_steamid", "");
                // A tamed creature with no recorded owner is open to everyone.
                if (string.IsNullOrEmpty(ownerId)) return true;
                else
                {
                    string playerSteamId = GetPlayerSteamId(player);
                    // This is an exact, case-sensitive string comparison between the stored ID and
                    // the player's current ID.
                    return playerSteamId == ownerId;
                }
            }
        }
    }

    // Helper to get the name of the owner
    public static string GetOwnerName(Character creature)
    {
        // Returns a display name or one of the fixed status strings, never null; the
        // checkownership console command prints this value.
        if (creature == null) return "Unknown";
        else
        {
            ZDO zdo = creature.m_nview?.GetZDO();
            if (zdo == null || !zdo.GetBool("tamed", false)) return "Not Tamed";
            else
            {
                string ownerSteamId = zdo.GetString("tamed_owner_steamid", "");
                if (string.IsNullOrEmpty(ownerSteamId)) return "No Owner";
                else
                {
                    // The owner is looked up among the players currently loaded on this peer, and
                    // the stored tamed_owner_name is not read. An owner who is offline or out of
                    // range therefore gives "Unknown Owner".
                    foreach (Player player in Player.GetAllPlayers())
                    {
                        if (GetPlayerSteamId(player) == ownerSteamId)
                            return player.GetPlayerName();
                    }
                    return "Unknown Owner";
                }
            }
        }
    }

    // Public method to transfer ownership
    public static bool TransferOwnership(Character creature, Player newOwner)
    {
        // A true result means either that the change was written here or that the request was
        // sent; false means the creature is missing, unmanaged, untamed or has no ZDO.
        if (creature == null || newOwner == null) return false;
        else if (!ShouldManageCreature(creature)) return false;
        else
        {
            ZDO zdo = creature.m_nview?.GetZDO();
            if (zdo == null || !zdo.GetBool("tamed", false)) return false;
            else
            {
                // The server, or the peer that owns the creature's ZDO, may write the record
                // itself.
                if (ZNet.instance.IsServer() || creature.m_nview != null && creature.m_nview.IsOwner())
                {
                    // handle directly if we own it
                    AssignOwnership(creature, newOwner);
                    // The data revision is bumped so the changed keys are sent to other peers.
                    zdo.IncreaseDataRevision();
                    return true;
                }
                else
                {
                    // send rpc if we don't own it
                    string newOwnerId = GetPlayerSteamId(newOwner);
                    // If the creature has no network view, nothing is sent, yet true is still
                    // returned below.
                    if (creature.m_nview != null)
                    {
                        // Only the owner ID string travels, not the player. It goes to every peer,
                        // so that the server, which alone applies it, gets it whoever owns the ZDO.
                        // The server resolves it back to a player by calling GetPlayerSteamId on
                        // each player it knows, so an ID that matches nobody there changes nothing.
                        creature.m_nview.InvokeRPC(ZNetView.Everybody, GetRpcName("TransferOwnership"), new object[] { newOwnerId });
                    }
                    // True here only means the request was sent. The server may still drop it in
                    // the handler's admin check or player lookup.
                    return true;
                }
            }
        }
    }

    // Public method to remove ownership
    public static bool RemoveOwnership(Character creature)
    {
        // The checks match TransferOwnership: the creature must be managed, tamed and have a ZDO
        // before anything is cleared.
        if (creature == null) return false;
        else if (!ShouldManageCreature(creature)) return false;
        else
        {
            ZDO zdo = creature.m_nview?.GetZDO();
            if (zdo == null || !zdo.GetBool("tamed", false)) return false;
            else
            {
                if (ZNet.instance.IsServer() || creature.m_nview != null && creature.m_nview.IsOwner())
                {
                    // handle directly if we own it
                    zdo.Set("tamed_owner_steamid", "");
                    // Besides the owner ID and name, the follow flag and followed player ID are
                    // cleared, so the creature no longer keeps following on the old owner's
                    // behalf.
                    zdo.Set("tamed_owner_name", "");
                    zdo.Set("wh_following", false);
                    zdo.Set("wh_follow_playerid", "");
                    // reset AI if needed
                    if (creature.TryGetComponent<MonsterAI>(out var monsterAI))
                    {
                        // The live AI's follow target is cleared as well as the stored follow
                        // keys, since the AI object is not reset by the ZDO change.
                        monsterAI.SetFollowTarget(null);
                    }
                    // reset command state if needed
                    if (creature.TryGetComponent<Tameable>(out var tameable))
                    {
                        // This writes 0 to the command key, and only on creatures that have a
                        // Tameable component.
                        zdo.Set("command", 0);
                    }
                    // One revision bump after all the writes pushes every cleared key to peers
                    // together.
                    zdo.IncreaseDataRevision();
                    return true;
                }
                else
                {
                    // send rpc if we don't own it, to every peer as above
                    if (creature.m_nview != null)
                    {
                        // This RPC carries no arguments, because the creature is identified by the
                        // network view it is sent through.
                        creature.m_nview.InvokeRPC(ZNetView.Everybody, GetRpcName("RemoveOwnership"));
                    }
                    return true;
                }
            }
        }
    }

    /// <summary>
    /// Finds the peer for the RPC sender and checks its socket host name against the server's admin
    /// list; an unknown peer ID gives false.
    /// </summary>
    public static bool CheckAdminStatus(long peerId)
    {
        ZNetPeer peer = ZNet.instance.GetPeer(peerId);
        return peer != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
    }

    // Add a service tag that is unlikely to conflict; we can change later if requested and necessary
    private static readonly string ModPrefix = "WildHorses";
    /// <summary>
    /// Built once from the follow system's valid creature names and compared case-insensitively, so
    /// both systems manage the same set of creatures.
    /// </summary>
    private static readonly HashSet<string> ManagedCreatures = new HashSet<string>(WildHorses.Patches.Creature.AI.Follow.ValidCreatureNames, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// For example, "TransferOwnership" becomes "WildHorses_TransferOwnership". Both the sender and
    /// the registration must build the name through this method so that they match.
    /// </summary>
    public static string GetRpcName(string baseName)
    {
        return ModPrefix + "_" + baseName;
    }

    public static bool ShouldManageCreature(Character creature)
    {
        if (creature == null) return false;
        else
        {
            string prefabName = global::Utils.GetPrefabName(creature.gameObject);
            // First tries the prefab name as given, then the same name with any "(Clone)" removed
            // and trimmed, so "X(Clone)" still matches an entry "X".
            return ManagedCreatures.Contains(prefabName) || ManagedCreatures.Contains(prefabName.Replace("(Clone)", "").Trim());
        }
    }

    // Assign the commanding player as owner of a tamed creature without one
    [HarmonyPatch(typeof(Tameable), "RPC_Command")]
    private static class TameableCommandPatch
    {
        /// <summary>
        /// Runs after the game's command RPC on the peer that handles it. The sender is the peer ID
        /// of whoever issued the command.
        /// </summary>
        private static void Postfix(Tameable __instance, long sender, ZDOID characterID, bool message)
        {
            // Acts only when the message flag is true and the view is valid.
            if (message && __instance.m_nview?.IsValid() == true)
            {
                ZDO zdo = __instance.m_nview.GetZDO();
                if (zdo != null && zdo.GetBool("tamed", false))
                {
                    // check if this is a command interaction by the owner without ownership
                    if (string.IsNullOrEmpty(zdo.GetString("tamed_owner_steamid", "")))
                    {
                        // no owner set yet, assign the interacting player as owner
                        Player interactingPlayer = null;

                        // find the player who sent the rpc
                        foreach (Player p in Player.GetAllPlayers())
                        {
                            // The UserID part of a ZDO's uid identifies the peer that created it,
                            // so this picks the player whose character was created by the sending
                            // peer.
                            if (p.m_nview != null && p.m_nview.GetZDO() != null &&
                                p.m_nview.GetZDO().m_uid.UserID.Equals(sender))
                            {
                                interactingPlayer = p;
                                break;
                            }
                        }

                        // When no loaded player matches the sender, the creature stays unowned
                        // until a later command finds one.
                        if (interactingPlayer != null)
                        {
                            AssignOwnership(__instance.GetComponent<Character>(), interactingPlayer);
                        }
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Character), "SetTamed")]
    private static class CharacterSetTamedPatch
    {
        /// <summary>
        /// Only a change to tamed is handled; untaming leaves the stored owner in place.
        /// </summary>
        private static void Postfix(Character __instance, bool tamed)
        {
            if (!tamed || __instance == null) return;

            // get the tameable component if it exists
            Tameable tameable = __instance.GetComponent<Tameable>();
            if (tameable == null || tameable.m_nview == null) return;

            ZDO zdo = tameable.m_nview.GetZDO();
            if (zdo == null) return;

            // The tamer is the player nearest the creature when it is tamed, on whichever peer
            // tames it. With no player on this peer, nothing is assigned here and the first
            // command assigns the owner instead.
            Player tamer = Player.GetClosestPlayer(__instance.transform.position, float.MaxValue);
            if (tamer != null)
            {
                // AssignOwnership also takes ZDO ownership for this peer, so the peer running this
                // becomes the creature's network owner.
                AssignOwnership(__instance, tamer);
            }
        }
    }

    [HarmonyPatch(typeof(Tameable), "Awake")]
    private static class TameableAwakePatch
    {
        private static void Postfix(Tameable __instance)
        {
            // Runs each time a tameable object is created on this peer, for example when a tamed
            // creature is loaded back into range.
            if (__instance == null || __instance.m_nview == null) return;

            ZDO zdo = __instance.m_nview.GetZDO();
            if (zdo == null) return;

            // if tamed and the local player is its owner, take over the network ownership of the object
            if (zdo.GetBool("tamed", false))
            {
                string ownerSteamId = zdo.GetString("tamed_owner_steamid", "");
                // There is no local player on a dedicated server or before the character spawns,
                // so in those cases nothing changes here.
                if (!string.IsNullOrEmpty(ownerSteamId) && Player.m_localPlayer != null && GetPlayerSteamId(Player.m_localPlayer) == ownerSteamId)
                {
                    // Only the recorded owner's peer takes ZDO ownership; the others leave it as
                    // it is.
                    zdo.SetOwner(ZDOMan.instance.m_sessionID);
                }
            }
        }
    }

    // Prevent renaming by non owners
    [HarmonyPatch(typeof(Character), "GetHoverName")]
    private static class PreventRenamePatch
    {
        /// <summary>
        /// Non-owners see the creature's base m_name in place of the game's hover name, so any
        /// custom name stays hidden from them. This check does not read the Ownership setting.
        /// </summary>
        private static bool Prefix(Character __instance, ref string __result)
        {
            // Returning true lets the original GetHoverName run unchanged, as it does for untamed
            // creatures and for creatures without a Tameable component.
            if (__instance == null || !__instance.TryGetComponent<Tameable>(out var tameable)) return true;
            else
            {
                ZDO zdo = __instance.m_nview?.GetZDO();
                if (zdo == null || !zdo.GetBool("tamed", false)) return true;
                else
                {
                    string ownerSteamId = zdo.GetString("tamed_owner_steamid", "");
                    Player localPlayer = Player.m_localPlayer;
                    // When there is no recorded owner, or the local player is the owner, the
                    // game's own hover name is used.
                    if (string.IsNullOrEmpty(ownerSteamId) || (localPlayer != null && GetPlayerSteamId(localPlayer) == ownerSteamId)) return true;
                    else
                    {
                        // Setting __result and returning false skips the original method, so the
                        // base name is what gets displayed.
                        __result = __instance.m_name;
                        return false;
                    }
                }
            }
        }
    }

    // Prevent mounting by non owners
    [HarmonyPatch(typeof(Sadle), "Interact")]
    private static class PreventMountPatch
    {
        /// <summary>
        /// Returning false skips the saddle's own Interact, so the mount does not happen.
        /// </summary>
        private static bool Prefix(Sadle __instance, Humanoid character, bool repeat, bool alt)
        {
            // With the setting off the original always runs, and repeat or alt presses also pass
            // without any ownership check.
            if (!WildHorses.Registration.Config.Ownership.Value) return true;
            else if (repeat | alt) return true;
            else
            {
                // The saddle is a child of the creature, so the owner record is read from the
                // parent Character's ZDO.
                Character parent = __instance.GetComponentInParent<Character>();
                if (parent == null) return true;
                else
                {
                    ZDO zdo = parent.m_nview?.GetZDO();
                    if (zdo == null || !zdo.GetBool("tamed", false)) return true;
                    else
                    {
                        string ownerSteamId = zdo.GetString("tamed_owner_steamid", "");
                        // A user that is not a Player becomes null here, and is blocked whenever
                        // an owner is recorded.
                        Player player = character as Player;
                        if (string.IsNullOrEmpty(ownerSteamId) || (player != null && GetPlayerSteamId(player) == ownerSteamId)) return true;
                        else
                        {
                            // The message is shown only on the local player's screen, but the
                            // block applies whoever is interacting.
                            if (player == Player.m_localPlayer)
                            {
                                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "This creature belongs to someone else!");
                            }
                            return false;
                        }
                    }
                }
            }
        }
    }

    // Prevent interaction (UNIVERSAL METHOD)
    [HarmonyPatch(typeof(Tameable), "Interact")]
    private static class TameableInteractPatch
    {
        /// <summary>
        /// Applies the same gate to the Tameable's own Interact as the saddle patch does to
        /// mounting, so non-owners cannot use the tamed creature's normal interaction either.
        /// </summary>
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt)
        {
            if (!WildHorses.Registration.Config.Ownership.Value) return true;
            else if (hold | alt) return true;
            else
            {
                ZDO zdo = __instance.m_nview?.GetZDO();
                if (zdo == null || !zdo.GetBool("tamed", false)) return true;
                else
                {
                    string ownerSteamId = zdo.GetString("tamed_owner_steamid", "");
                    Player player = user as Player;
                    // A non-player user gets an empty ID, and the player != null check below keeps
                    // it from matching.
                    string playerSteamId = player != null ? GetPlayerSteamId(player) : string.Empty;

                    if (string.IsNullOrEmpty(ownerSteamId) || (player != null && playerSteamId == ownerSteamId)) return true;
                    else
                    {
                        if (player == Player.m_localPlayer)
                        {
                            if (WildHorses.Registration.Config.Ownership.Value)
                            {
                                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "You don't own this creature!");
                            }
                        }
                        // Returning false skips the original Interact for every non-owner, whether
                        // or not a message was shown.
                        return false;
                    }
                }
            }
        }
    }

    // Add console commands for ownership testing
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    private static class AddConsoleCommands
    {
        /// <summary>
        /// Runs when the terminal initialises and builds four commands. The transfer and remove
        /// commands require admin rights, while the check and list commands do not.
        /// </summary>
        private static void Postfix()
        {
            // transfer ownership of a creature to another player
            new Terminal.ConsoleCommand("wh.transferownership", "[playerName] - Transfer ownership of the looked at creature to the specified player",
                args =>
                {
                    // args[0] is the command name, so a length of at least 2 means a player name
                    // was given.
                    if (args.Length < 2)
                    {
                        args.Context.AddString("Usage: wh.transferownership [playerName]");
                        return;
                    }

                    // The usage check comes before the admin check, so non-admins still see the
                    // usage line.
                    if (!VerifyAdmin(args.Context)) return;

                    Player sourcePlayer = Player.m_localPlayer;
                    if (sourcePlayer == null) return;

                    // find target player
                    string playerName = args.Length > 1 ? args[1] : string.Empty;
                    Player targetPlayer = null;

                    // Picks the first loaded player whose display name matches, ignoring case;
                    // when several players share a name, the earliest in the list wins.
                    foreach (Player p in Player.GetAllPlayers())
                    {
                        if (p.GetPlayerName().Equals(playerName, StringComparison.OrdinalIgnoreCase))
                        {
                            targetPlayer = p;
                            break;
                        }
                    }

                    if (targetPlayer == null)
                    {
                        args.Context.AddString($"Player '{playerName}' not found.");
                        return;
                    }

                    // find the creature - checkig multiple methods
                    Character targetCreature = FindTargetCreature(sourcePlayer);

                    if (targetCreature != null)
                    {
                        // On a client that neither hosts nor owns the ZDO, this success message
                        // appears as soon as the request is sent. Whether the server applies it is
                        // not reported back.
                        if (TransferOwnership(targetCreature, targetPlayer))
                        {
                            args.Context.AddString($"Transferred ownership of {targetCreature.m_name} to {playerName}");
                        }
                        else if (!ShouldManageCreature(targetCreature))
                        {
                            args.Context.AddString($"This creature ({targetCreature.m_name}) is not managed by WildHorses. Use the appropriate mod's commands.");
                        }
                        else
                        {
                            args.Context.AddString($"Failed to transfer ownership of {targetCreature.m_name}");
                        }
                    }
                    else
                    {
                        args.Context.AddString($"No tameable creature found. Make sure you're looking at a tamed creature.");
                    }
                });

            // remove ownership
            new Terminal.ConsoleCommand("wh.removeownership", "Remove the owner of the looked at creature",
                args =>
                {
                    // The same admin gate as the transfer command applies, and the target is found
                    // the same way.
                    if (!VerifyAdmin(args.Context)) return;

                    Player player = Player.m_localPlayer;
                    if (player == null) return;

                    // find the creature - check multiple methods
                    Character targetCreature = FindTargetCreature(player);

                    if (targetCreature != null)
                    {
                        // As with transfer, success on a non-owning client only means the RPC was
                        // sent.
                        if (RemoveOwnership(targetCreature))
                        {
                            args.Context.AddString($"Removed ownership of {targetCreature.m_name}");
                        }
                        else if (!ShouldManageCreature(targetCreature))
                        {
                            args.Context.AddString($"This creature ({targetCreature.m_name}) is not managed by WildHorses. Use the appropriate mod's commands.");
                        }
                        else
                        {
                            args.Context.AddString($"Failed to remove ownership of {targetCreature.m_name}");
                        }
                    }
                    else
                    {
                        args.Context.AddString($"No tameable creature found. Make sure you're looking at a tamed creature.");
                    }
                });

            // check ownership
            new Terminal.ConsoleCommand("wh.checkownership", "Check the owner of the looked at creature",
                args =>
                {
                    // This read-only command runs without an admin check.
                    Player player = Player.m_localPlayer;
                    if (player == null) return;

                    // find the creature - check multiple methods
                    Character targetCreature = FindTargetCreature(player);

                    if (targetCreature != null)
                    {
                        // For an unmanaged creature, the managed check is reported before any
                        // owner lookup is attempted.
                        if (!ShouldManageCreature(targetCreature))
                        {
                            args.Context.AddString($"This creature ({targetCreature.m_name}) is not managed by WildHorses. Use the appropriate mod's commands.");
                        }
                        else
                        {
                            string ownerName = GetOwnerName(targetCreature);
                            args.Context.AddString($"{targetCreature.m_name} is owned by: {ownerName}");
                        }
                    }
                    else
                    {
                        args.Context.AddString($"No tameable creature found. Make sure you're looking at a tamed creature.");
                    }
                });

            // list all creatures owned by a player
            new Terminal.ConsoleCommand("wh.listownedcreatures", "[playerName] - List all creatures owned by the specified player (or yourself if no name provided)",
                args =>
                {
                    Player localPlayer = Player.m_localPlayer;
                    if (localPlayer == null) return;

                    // determine which player to check
                    Player targetPlayer = localPlayer;

                    // With no name argument, the local player is checked.
                    if (args.Length >= 2)
                    {
                        string playerName = args[1];
                        bool playerFound = false;

                        foreach (Player p in Player.GetAllPlayers())
                        {
                            if (p.GetPlayerName().Equals(playerName, StringComparison.OrdinalIgnoreCase))
                            {
                                targetPlayer = p;
                                playerFound = true;
                                break;
                            }
                        }

                        if (!playerFound)
                        {
                            args.Context.AddString($"Player '{playerName}' not found.");
                            return;
                        }
                    }

                    // Ownership is matched by ID, so an empty ID would match nothing meaningful
                    // and the command stops here instead.
                    string playerSteamId = GetPlayerSteamId(targetPlayer);
                    if (string.IsNullOrEmpty(playerSteamId))
                    {
                        args.Context.AddString("Could not determine player ID.");
                        return;
                    }

                    var ownedCreatures = new List<Character>();

                    // find all tameable creatures
                    var allCharacters = UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None);
                    // Only Character objects loaded on this peer are scanned, so creatures in
                    // unloaded areas are not listed.
                    foreach (Character character in allCharacters)
                    {
                        if (character != null && character.TryGetComponent<Tameable>(out var tameable))
                        {
                            if (!ShouldManageCreature(character))
                                continue;

                            ZDO zdo = character.m_nview?.GetZDO();
                            if (zdo != null && zdo.GetBool("tamed", false))
                            {
                                string ownerSteamId = zdo.GetString("tamed_owner_steamid", "");
                                // This exact string comparison uses the same ID form that
                                // AssignOwnership stored.
                                if (ownerSteamId == playerSteamId)
                                {
                                    ownedCreatures.Add(character);
                                }
                            }
                        }
                    }

                    if (ownedCreatures.Count > 0)
                    {
                        args.Context.AddString($"Found {ownedCreatures.Count} WildHorses creatures owned by {targetPlayer.GetPlayerName()}:");
                        foreach (Character creature in ownedCreatures)
                        {
                            args.Context.AddString($"- {creature.m_name} at position {creature.transform.position}");
                        }
                    }
                    else
                    {
                        args.Context.AddString($"No WildHorses creatures owned by {targetPlayer.GetPlayerName()} found.");
                    }
                });
        }

        /// <summary>
        /// Passes on the server, or when the local player is an admin or the host; otherwise it
        /// prints the refusal message and returns false.
        /// </summary>
        private static bool VerifyAdmin(Terminal context)
        {
            if (!ZNet.instance.IsServer() && !ZNet.instance.LocalPlayerIsAdminOrHost())
            {
                context.AddString("You need to be an admin to use this command.");
                return false;
            }
            return true;
        }
    }

    // Prefab Setup
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class RegisterRPCs
    {
        /// <summary>
        /// Records the ZDOIDs of views that already have the handlers, so the Character.Start path
        /// and the scene path do not register them twice.
        /// </summary>
        private static readonly HashSet<ZDOID> registeredZNetViews = new HashSet<ZDOID>();

        /// <summary>
        /// Walks every prefab known to the scene and registers handlers on those that have both
        /// Tameable and ZNetView.
        /// </summary>
        private static void Postfix(ZNetScene __instance)
        {
            if (__instance == null) return;

            // we need to find all tameable creatures in the scene
            foreach (GameObject prefab in __instance.m_prefabs)
            {
                if (prefab.TryGetComponent<Tameable>(out var tameable) &&
                    prefab.TryGetComponent<ZNetView>(out var znv))
                {
                    RegisterRPCsOnPrefab(znv);
                }
            }
        }

        public static void RegisterRPCsOnPrefab(ZNetView znv)
        {
            // A view whose ZDO is null cannot be recorded in the set, so repeat registration on it
            // is caught by the ArgumentException handler below instead.
            if (znv == null) return;

            // check if we've already registered for this ZDOID
            if (znv.GetZDO() != null && registeredZNetViews.Contains(znv.GetZDO().m_uid))
                return;

            try
            {
                // The handler receives the new owner's ID string and acts only on the server and
                // only when the sender is an admin.
                znv.Register<string>(GetRpcName("TransferOwnership"), (sender, newOwnerSteamId) =>
                {
                    if (!ZNet.instance.IsServer()) return;

                    if (!CheckAdminStatus(sender))
                    {
                        // ignore unauthorized attempts to change ownership
                        return;
                    }

                    Character character = znv.GetComponent<Character>();
                    if (character == null) return;

                    // find the target player
                    Player targetPlayer = null;
                    // The ID is resolved against players loaded on the server, and the same ID
                    // string is stored. If it matches nobody, nothing changes.
                    foreach (Player p in Player.GetAllPlayers())
                    {
                        if (GetPlayerSteamId(p) == newOwnerSteamId)
                        {
                            targetPlayer = p;
                            break;
                        }
                    }

                    if (targetPlayer != null)
                    {
                        ZDO zdo = znv.GetZDO();
                        if (zdo != null)
                        {
                            zdo.Set("tamed_owner_steamid", newOwnerSteamId);
                            zdo.Set("tamed_owner_name", targetPlayer.GetPlayerName());
                            // The server takes ZDO ownership before bumping the revision, so its
                            // writes are the ones that are sent out to peers.
                            zdo.SetOwner(ZDOMan.instance.m_sessionID);
                            zdo.IncreaseDataRevision();
                        }
                    }
                });

                // Admin-only on the server, like the transfer handler above.
                znv.Register(GetRpcName("RemoveOwnership"), (sender) =>
                {
                    if (!ZNet.instance.IsServer()) return;

                    if (!CheckAdminStatus(sender))
                    {
                        // ignore unauthorized attempts to remove ownership
                        return;
                    }

                    Character character = znv.GetComponent<Character>();
                    if (character == null) return;

                    ZDO zdo = znv.GetZDO();
                    if (zdo != null)
                    {
                        // This handler clears the owner ID and writes 0 to the command key, then
                        // takes ownership and bumps the revision.
                        zdo.Set("tamed_owner_steamid", "");
                        zdo.Set("command", 0);
                        zdo.SetOwner(ZDOMan.instance.m_sessionID);
                        zdo.IncreaseDataRevision();

                        // reset any follow AI
                        if (character.TryGetComponent<MonsterAI>(out var monsterAI))
                        {
                            // The follow target is reset only on the server's own AI instance.
                            monsterAI.SetFollowTarget(null);
                        }
                    }
                });

                // mark this ZDOID as registered
                if (znv.GetZDO() != null)
                {
                    // Recorded only after both registrations succeeded, so a failure leaves the
                    // view free to be tried again later.
                    registeredZNetViews.Add(znv.GetZDO().m_uid);
                }
            }
            catch (ArgumentException)
            {
                // maintain this try-catch because the above throws an exception when the RPC is already registered
            }
            catch (Exception ex)
            {
                // Any failure other than duplicate registration is logged as a warning, and the
                // creature is left without handlers.
                WildHorsesLogger.LogWarning($"Failed to register ownership RPCs: {ex.Message}");
            }
        }
    }

    // Register RPCs when new creatures are instantiated
    [HarmonyPatch(typeof(Character), "Start")]
    private static class RegisterRPCsOnExistingCreatures
    {
        /// <summary>
        /// Covers each creature as it starts, including those spawned after the scene awoke, whose
        /// views are not the prefab views handled above.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (__instance == null) return;

            // check if its has Tameable and ZNetView components
            if (__instance.TryGetComponent<Tameable>(out var tameable) &&
                __instance.TryGetComponent<ZNetView>(out var znv))
            {
                // Uses the same guarded registration as the scene path, so repeated Start calls on
                // the same ZDOID are skipped.
                RegisterRPCs.RegisterRPCsOnPrefab(znv);
            }
        }
    }
}
