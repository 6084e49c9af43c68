// The start: plays the engine's and the network's part around the game's scripts, and prints what happened.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Load runs Awake on the scene, and gameplay does not begin until a first frame is played.
ArenaScene scene = ArenaScene.Load();
Arena arena = scene.arena;
Console.WriteLine($"Arena awake: current {Arena.Current() == arena}, footstep surface {FootstepZone.defaultSurface}, camera clear colour set {Camera.main.backgroundColor.Equals(ArenaScene.clearColor)}");

// The first frame starts gameplay: the player spawns and the XP grid is seeded.
ArenaScene.Play(0.05f);
PickupXP[] pickups = scene.Pickups();
Console.WriteLine($"Gameplay start: XP grid of {pickups.Max(p => p.xInd) + 1} x {pickups.Max(p => p.zInd) + 1} cells holds {pickups.Length} pickups, on the walkable area only");
void Count(string when) => Console.WriteLine($"  {when}: {scene.Pickups().Count(p => p.state != PickupXP.State.OFF)} on, {scene.Pickups(PickupXP.State.HEALTH).Length} of them health; spawn sounds played: {AudioSource.played.Count}");
Count("after seeding");
NetworkedPlayer player = ArenaScene.LocalPlayer();
// The player is not alive until 3 s after its spawn, so this reads false at 0.05 s.
Console.WriteLine($"Player spawned at {player.transform.position} (spawn point {scene.SpawnPointAt(player.transform.position)}), point locked: {scene.spawnPoints.Count(s => !s.Reserve())} of {scene.spawnPoints.Length}, alive before 3 s: {player.IsAlive()}");

// 0.05 + 14.5 = 14.55 s is past the first regeneration, which tops the arena up to 160 XP and 20
// health pickups.
ArenaScene.Play(14.5f);
Count("after the first regeneration (at 10 s, now 14.5 s)");
Console.WriteLine($"  player alive: {player.IsAlive()}; pickups spin with the arena: {scene.Pickups(PickupXP.State.XP).All(p => p.transform.rotation.Equals(arena.pickupRotation))}");

int Xp() => MatchManager.Instance().playerXp.GetValueOrDefault(PhotonNetwork.player);
PickupXP xp = scene.Pickups(PickupXP.State.XP)[0], health = scene.Pickups(PickupXP.State.HEALTH)[0];
int before = Xp();
// This plays the engine's trigger event with the player's collider. XP rises only for the XP
// pickup.
xp.gameObject.SendMessage("OnTriggerEnter", player.GetComponent<Collider>());
int afterXp = Xp();
health.gameObject.SendMessage("OnTriggerEnter", player.GetComponent<Collider>());
Console.WriteLine($"Pickups: XP {before} -> {afterXp} for the XP pickup (now {xp.state}), {Xp()} after the health pickup (now {health.state})");

// The master answers a join with ConstructXpGrid and sends the active pickups in ToggleXpPickups
// batches of 30.
PhotonPlayer other = PhotonNetwork.Join();
List<SentRpc> toOther = PhotonNetwork.sent.Where(r => r.player == other).ToList();
string[] batches = toOther.Where(r => r.method == "ToggleXpPickups").Select(r => (string)r.args[0]).ToArray();
Console.WriteLine($"Player {other.ID} joins: sent {string.Join(", ", toOther.Select(r => r.method).Distinct())}; {batches.Length} batches holding {batches.Sum(b => JsonUtility.FromJson<Arena.BatchedXpPickupState>(b).x.Length)} pickups (active now: {scene.Pickups().Count(p => p.state != PickupXP.State.OFF)})");

// Cleared so that the next line shows only what this pickup sends.
PhotonNetwork.sent.Clear();
xp = scene.Pickups(PickupXP.State.XP)[0];
// -1 in the AI slot gives the XP to the local player, times 1. The last true asks for a magnet,
// which goes to every player but the taker.
arena.photonView.Receive("PickUpXp", xp.xInd, xp.zInd, PhotonNetwork.player, -1, 1, player.photonView.viewID, true);
Console.WriteLine($"Magnet pickup by player {PhotonNetwork.player.ID}: ShowMagnetPickup sent to players {string.Join(", ", PhotonNetwork.sent.Where(r => r.method == "ShowMagnetPickup").Select(r => r.player.ID))}; XP now {Xp()}");

xp = scene.Pickups(PickupXP.State.XP)[0];
arena.photonView.Receive("ShowMagnetPickup", xp.xInd, xp.zInd, player.photonView.viewID, true);
arena.photonView.Receive("ShowMagnetCoin", new Vector3(10f, 1f, -10f), Quaternion.identity, player.photonView.viewID);
// View 999 is no player, so it gets no magnet.
arena.photonView.Receive("ShowMagnetCoin", new Vector3(10f, 1f, -10f), Quaternion.identity, 999);
Console.Write($"Magnets flying to the player: {UnityEngine.Object.FindObjectsOfType<PickupXpMagnet>().Length}");
// At speed 15, 3 s covers 45 units, which is enough to reach the player.
ArenaScene.Play(3f);
Console.WriteLine($", after 3 s: {UnityEngine.Object.FindObjectsOfType<PickupXpMagnet>().Length}");

// Level 12 gives 1 + 12 / 5 = 3 coins.
arena.photonView.Receive("MakeCoins", new Vector3(-6f, 0f, -6f), 12);
Rigidbody[] coins = UnityEngine.Object.FindObjectsOfType<Rigidbody>();
Console.WriteLine($"MakeCoins at level 12: {coins.Length} coins at {string.Join(" ", coins.Select(c => c.transform.position))}, speeds {string.Join(" ", coins.Select(c => c.velocity.magnitude.ToString("F1")))}");

Console.WriteLine($"A random spawn point: {arena.RandomSpawnPoint().transform.position}");

PerkPart part = ArenaScene.MakePerkPart((PerkType.PLAYER_WIDE_VIEW, 1, true), (PerkType.PLAYER_SPEED, 0, false));
List<string> states = new List<string>();
void Perk(string call, Action action) { action(); states.Add($"{call} {part.gameObject.activeSelf}"); }
Perk("Hide", part.Hide);
Perk("ShowHide(WIDE_VIEW, 1)", () => part.ShowHide(PerkType.PLAYER_WIDE_VIEW, 1));
Perk("ShowHide(SPEED, 2)", () => part.ShowHide(PerkType.PLAYER_SPEED, 2));
Perk("ShowHide(HEALTH, 1)", () => part.ShowHide(PerkType.PLAYER_HEALTH, 1));
Perk("ShowHide(WIDE_VIEW, 0)", () => part.ShowHide(PerkType.PLAYER_WIDE_VIEW, 0));
Perk("HideGoggles", part.HideGoggles);
Console.WriteLine("Perk part active after: " + string.Join(", ", states));

scene = ArenaScene.Load(tutorial: true);
ArenaScene.Play(0.05f);
scene.Pickups().First(p => p.state == PickupXP.State.XP).gameObject.SendMessage("OnTriggerEnter", ArenaScene.LocalPlayer().GetComponent<Collider>());
Console.WriteLine($"Tutorial arena: pickups counted by the tutorial manager: {TutorialManager.Current().pickups}");

// A client that is not master gets no grid until the master leaves and this client builds it.
scene = ArenaScene.Load(master: false);
ArenaScene.Play(0.05f);
Console.Write($"Master switch: grid on a client that is not master: {scene.Pickups().Length} pickups");
PhotonNetwork.Leave(PhotonNetwork.masterClient);
Console.WriteLine($"; after the master leaves, this client is master ({PhotonNetwork.isMasterClient}) and built {scene.Pickups().Length}");
