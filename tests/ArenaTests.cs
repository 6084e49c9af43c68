/*
 * Drives an arena scene by playing the network's part: RPCs go straight to the arena's PhotonView
 * through Receive, players come and go through PhotonNetwork.Join and Leave, and RPCs addressed to
 * other players are read back from PhotonNetwork.sent. Every test loads its scene first, directly
 * or through Begin, then moves time forward with ArenaScene.Play and checks pickups by state, XP
 * totals, magnets, coins, spawn points and perk parts. Tests that need a second player call Join
 * before the action whose outgoing RPCs they count, since only RPCs to non-local players are
 * recorded.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using State = PickupXP.State;

// Stand-ins keep static state: one test at a time, each on a new scene.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ArenaTests
{
    /// <summary>
    /// Set by Begin or by a direct Load; arena reads through it, so using arena before either
    /// throws a NullReferenceException.
    /// </summary>
    private ArenaScene scene;
    private Arena arena => scene.arena;

    /// <summary>Loads the scene and plays its first frame, where gameplay begins.</summary>
    private void Begin(bool tutorial = false)
    {
        scene = ArenaScene.Load(tutorial);
        ArenaScene.Play(0.05f);
    }

    /// <summary>
    /// Counts XP and HEALTH pickups together.
    /// </summary>
    private int On() => scene.Pickups().Count(p => p.state != State.OFF);
    /// <summary>
    /// GetValueOrDefault yields 0 while the local player has no entry, so a player who has taken
    /// nothing reads 0.
    /// </summary>
    private static int Xp() => MatchManager.Instance().playerXp.GetValueOrDefault(PhotonNetwork.player);
    private static int LocalViewID() => ArenaScene.LocalPlayer().photonView.viewID;
    private static PickupXpMagnet[] Magnets() => Object.FindObjectsOfType<PickupXpMagnet>();
    private static Rigidbody[] Coins() => Object.FindObjectsOfType<Rigidbody>();
    /// <summary>
    /// Only RPCs to other players are here, because an RPC to the local player runs at once through
    /// Receive and is never recorded.
    /// </summary>
    private static IEnumerable<SentRpc> Sent(PhotonPlayer to, string method) => PhotonNetwork.sent.Where(r => r.player == to && r.method == method);

    private static void Touch(PickupXP pickup)
    {
        // SendMessage calls the pickup's OnTriggerEnter with the local player's collider, as a
        // physics trigger would.
        pickup.gameObject.SendMessage("OnTriggerEnter", ArenaScene.LocalPlayer().GetComponent<Collider>());
    }

    private void Toggle(PickupXP pickup, State state)
    {
        // The trailing false is passed through as is.
        arena.photonView.Receive("ToggleXpPickup", pickup.xInd, pickup.zInd, (int)state, false);
    }

    private static string Batch(int[] x, int[] z, int[] state)
    {
        // The arrays are meant to line up index by index; the batch test gives them unequal
        // lengths on purpose.
        return JsonUtility.ToJson(new Arena.BatchedXpPickupState { x = x, z = z, state = state });
    }

    [Fact]
    public void ArenaAwakeSetsUpTheScene()
    {
        // Both are set before Load so the asserts can show Awake overwrote them.
        Arena.pausePickupSpins = true;
        FootstepZone.defaultSurface = SurfaceType.Metal;
        scene = ArenaScene.Load();
        Assert.Same(arena, Arena.Current());
        Assert.Equal(ArenaScene.surface, FootstepZone.defaultSurface);
        Assert.Equal(ArenaScene.clearColor, Camera.main.backgroundColor);
        Assert.False(Arena.pausePickupSpins);
    }

    [Fact]
    public void GameplayStartSpawnsThePlayerAndSeedsTheGridOnTheWalkableAreaOnly()
    {
        Begin();
        Vector3 spawned = ArenaScene.LocalPlayer().transform.position;
        // Spawn point indices run 0 to 3 here, four points in all.
        Assert.InRange(scene.SpawnPointAt(spawned), 0, 3);
        PickupXP[] pickups = scene.Pickups();
        Assert.InRange(pickups.Length, 200, 300);
        Assert.All(pickups, p => Assert.True(NavMesh.SamplePosition(p.transform.position, out _, 0.1f, NavMesh.AllAreas)));
        // The index range spans more cells than there are pickups, so some cells got no pickup.
        Assert.True((pickups.Max(p => p.xInd) + 1) * (pickups.Max(p => p.zInd) + 1) > pickups.Length);
        Assert.InRange(On(), 1, 40);
    }

    [Fact]
    public void RegenerationTopsUpEveryFiveSecondsAndRecountsAfterThreeMinutes()
    {
        Begin();
        ArenaScene.Play(14.5f);
        // 0.05 + 14.5 s of play: 160 XP and 20 HEALTH, 180 on in all.
        Assert.Equal(160, scene.Pickups(State.XP).Length);
        Assert.Equal(20, scene.Pickups(State.HEALTH).Length);

        //Turned off behind the arena's back, so its count is wrong until the recount at 185 s.
        scene.Pickups(State.XP)[0].SetState(State.OFF);
        // The clock now reads 174.55 s, still before the recount.
        ArenaScene.Play(160f);
        Assert.Equal(159, scene.Pickups(State.XP).Length);
        // 189.55 s, past the recount, so the missing pickup is counted and topped up.
        ArenaScene.Play(15f);
        Assert.Equal(160, scene.Pickups(State.XP).Length);

        //A grid of whole steps holds the far corner; once all its cells are on, the top-ups end.
        scene = ArenaScene.Load(master: false);
        arena.photonView.Receive("ConstructXpGrid", new Vector3(-10f, 0f, -12f), new Vector3(20f, 0f, 0f), new Vector3(0f, 0f, 8f), 0.25f, 0.5f);
        // Fifteen pickups, and the corner origin plus both axes, (-10 + 20, 0, -12 + 8) = (10, 0,
        // -4), is among them.
        Assert.Equal(15, scene.Pickups().Length);
        Assert.Contains(scene.Pickups(), p => Vector3.Distance(p.transform.position, new Vector3(10f, 0f, -4f)) == 0f);
        // Leave makes players[0] master and broadcasts OnMasterClientSwitched; the asserts after
        // it depend on the local player running the top-ups.
        PhotonNetwork.Leave(PhotonNetwork.masterClient);
        ArenaScene.Play(12.5f);
        Assert.Equal(15, On());
        Toggle(scene.Pickups()[0], State.OFF);
        ArenaScene.Play(1f);
        Assert.Equal(14, On());
    }

    [Fact]
    public void TouchingAPickupGivesXpOnlyForXpAndTurnsItOffOnAll()
    {
        Begin();
        ArenaScene.Play(14.5f);
        // Joined before the touches so both ToggleXpPickup RPCs are recorded for this player.
        PhotonPlayer other = PhotonNetwork.Join();
        PickupXP xp = scene.Pickups(State.XP)[0], health = scene.Pickups(State.HEALTH)[0];
        Touch(xp);
        Assert.Equal(1, Xp());
        Touch(health);
        Assert.Equal(1, Xp());
        Assert.Equal(State.OFF, xp.state);
        Assert.False(health.gameObject.activeSelf);
        // One RPC per touch.
        Assert.Equal(2, Sent(other, "ToggleXpPickup").Count());
    }

    [Fact]
    public void PickUpXpCountsTutorialPickupsAndShowsAMagnetToEveryPlayerButTheTaker()
    {
        Begin(tutorial: true);
        // A second player is needed for the ShowMagnetPickup RPC to be recorded.
        PhotonPlayer other = PhotonNetwork.Join();
        Touch(scene.Pickups(State.XP)[0]);
        Assert.Equal(1, TutorialManager.Current().pickups);

        // Read again after the touch above.
        PickupXP xp = scene.Pickups(State.XP)[0];
        // Xp rises from 1 to 2; the other player gets the magnet RPC while none is made locally,
        // since the local player is the taker.
        arena.photonView.Receive("PickUpXp", xp.xInd, xp.zInd, PhotonNetwork.player, -1, 1, LocalViewID(), true);
        Assert.Single(Sent(other, "ShowMagnetPickup"));
        Assert.Empty(Magnets());
        Assert.Equal(2, Xp());

        //An AI's pickup: its XP, by the multiplier, and not the tutorial's count.
        xp = scene.Pickups(State.XP)[0];
        arena.photonView.Receive("PickUpXp", xp.xInd, xp.zInd, PhotonNetwork.player, 7, 2, LocalViewID(), false);
        Assert.Equal(2, MatchManager.Instance().aiXp[7]);
        Assert.Equal(2, Xp());
        Assert.Equal(2, TutorialManager.Current().pickups);
    }

    [Fact]
    public void PickUpXpIsIgnoredOutsideTheGridOrOffTheMaster()
    {
        Begin();
        PickupXP xp = scene.Pickups(State.XP)[0];
        // 1000 is past either grid index, so neither call may change anything.
        arena.photonView.Receive("PickUpXp", 1000, xp.zInd, PhotonNetwork.player, -1, 1, LocalViewID(), false);
        arena.photonView.Receive("PickUpXp", xp.xInd, 1000, PhotonNetwork.player, -1, 1, LocalViewID(), false);
        // With another player as master, the local arena must ignore the next, otherwise valid,
        // pickup.
        PhotonNetwork.masterClient = PhotonNetwork.Join();
        arena.photonView.Receive("PickUpXp", xp.xInd, xp.zInd, PhotonNetwork.player, -1, 1, LocalViewID(), false);
        Assert.Equal(State.XP, xp.state);
        Assert.Equal(0, Xp());
    }

    [Fact]
    public void ToggleXpPickupKeepsTheTotalsThatRegenerationTopsUp()
    {
        Begin();
        ArenaScene.Play(14.5f);
        PickupXP[] xp = scene.Pickups(State.XP), health = scene.Pickups(State.HEALTH);
        //Each change is seen: a count the arena misses leaves a pickup short after the top-up, or one over.
        Toggle(xp[0], State.HEALTH);
        Toggle(health[0], State.OFF);
        Toggle(health[1], State.XP);
        Toggle(xp[1], State.OFF);
        Toggle(xp[2], State.XP);
        ArenaScene.Play(5f);
        Assert.Equal(160, scene.Pickups(State.XP).Length);
        Assert.Equal(20, scene.Pickups(State.HEALTH).Length);
    }

    [Fact]
    public void AFirstBatchClearsTheGridAndAMismatchedBatchIsIgnored()
    {
        Begin();
        int seeded = On();
        PickupXP pickup = scene.Pickups(State.OFF)[0];
        // The third argument is the flag the join test shows true only on a joiner's first batch;
        // here it is false and z has two entries against one, so nothing changes.
        arena.photonView.Receive("ToggleXpPickups", Batch(new[] { pickup.xInd }, new[] { pickup.zInd, 0 }, new[] { 1 }), true, false);
        Assert.Equal(seeded, On());
        // As a first batch this clears the grid and then sets its one cell, leaving exactly one
        // pickup on.
        arena.photonView.Receive("ToggleXpPickups", Batch(new[] { pickup.xInd }, new[] { pickup.zInd }, new[] { 2 }), true, true);
        Assert.Equal(1, On());
        Assert.Equal(State.HEALTH, pickup.state);
    }

    [Fact]
    public void OnlyPickupsTurnedOnDuringPlaySoundTheirSpawnAtTheirPlace()
    {
        Begin();
        int seeded = On();
        // Pickups seeded at the first frame make no sound.
        Assert.Empty(AudioSource.played);
        ArenaScene.Play(14.5f);
        // 180 pickups are on at 14.5 s; each one turned on after seeding played exactly one sound.
        Assert.Equal(180 - seeded, AudioSource.played.Count);
        // The clip name picks which state's pickups must include one at the sound's position.
        Assert.All(AudioSource.played, sound => Assert.Contains(scene.Pickups(sound.clip.name == "Gameplay_Pickup_XP_Spawn" ? State.XP : State.HEALTH),
            p => Vector3.Distance(p.transform.position, sound.position) == 0f));
    }

    [Fact]
    public void MagnetsFlyToTheLivingPlayerAndAreGoneOnArrival()
    {
        Begin();
        // Past the 3 s after spawn before which the player counts as not alive.
        ArenaScene.Play(3.5f);
        Transform player = ArenaScene.LocalPlayer().transform;
        PickupXP pickup = scene.Pickups()[0];
        arena.photonView.Receive("ShowMagnetPickup", pickup.xInd, pickup.zInd, LocalViewID(), false);
        // Dropped at y = 2; the assert below finds it at y = 0.
        arena.photonView.Receive("ShowMagnetCoin", new Vector3(5f, 2f, -10f), Quaternion.identity, LocalViewID());
        PickupXpMagnet[] magnets = Magnets();
        Assert.Equal(pickup.transform.position, magnets[0].transform.position);
        Assert.Equal("HealthModel", Object.FindObjectsOfType<Transform>().Single(t => t.parent == magnets[0].transform).gameObject.name);
        Assert.Equal(new Vector3(5f, 0f, -10f), magnets[1].transform.position);
        float distance = Vector3.Distance(magnets[1].transform.position, player.position);
        ArenaScene.Play(0.05f);
        // One 0.05 s frame is enough to move it closer.
        Assert.True(Vector3.Distance(magnets[1].transform.position, player.position) < distance);
        ArenaScene.Play(3f);
        Assert.Empty(Magnets());
    }

    [Fact]
    public void MagnetsShowNothingForAnUnknownOrDeadPlayer()
    {
        Begin();
        NetworkedPlayer player = ArenaScene.LocalPlayer();
        PickupXP pickup = scene.Pickups()[0];
        //Not alive until 3 s after its spawn.
        arena.photonView.Receive("ShowMagnetPickup", pickup.xInd, pickup.zInd, LocalViewID(), true);
        ArenaScene.Play(3.5f);
        player.isDead = true;
        arena.photonView.Receive("ShowMagnetPickup", pickup.xInd, pickup.zInd, LocalViewID(), true);
        arena.photonView.Receive("ShowMagnetCoin", Vector3.zero, Quaternion.identity, LocalViewID());
        player.isDead = false;
        // 999 matches no view; the arena's own view exists but is not a player.
        foreach (int unknown in new[] { 999, arena.photonView.viewID })
        {
            arena.photonView.Receive("ShowMagnetPickup", pickup.xInd, pickup.zInd, unknown, true);
            arena.photonView.Receive("ShowMagnetCoin", Vector3.zero, Quaternion.identity, unknown);
        }
        Assert.Empty(Magnets());
    }

    [Fact]
    public void AJoiningPlayerGetsTheGridAndTheActivePickupsInBatchesOfThirty()
    {
        // No Begin: the join comes before the first frame.
        scene = ArenaScene.Load();
        PhotonPlayer first = PhotonNetwork.Join();
        Assert.Single(Sent(first, "ConstructXpGrid"));
        Assert.NotEmpty(scene.Pickups());

        ArenaScene.Play(14.5f);
        // Cleared so only the second join's RPCs are counted.
        PhotonNetwork.sent.Clear();
        PhotonPlayer other = PhotonNetwork.Join();
        Assert.Single(Sent(other, "ConstructXpGrid"));
        SentRpc[] batches = Sent(other, "ToggleXpPickups").ToArray();
        // 180 active pickups in batches of 30 make six full batches.
        Assert.Equal(new[] { 30, 30, 30, 30, 30, 30 }, batches.Select(b => JsonUtility.FromJson<Arena.BatchedXpPickupState>((string)b.args[0]).x.Length));
        // The third argument is true on the first batch only.
        Assert.Equal(new object[] { true, false, false, false, false, false }, batches.Select(b => b.args[2]));
    }

    [Fact]
    public void ANewMasterWithoutAGridBuildsOne()
    {
        scene = ArenaScene.Load(master: false);
        ArenaScene.Play(0.05f);
        Assert.Empty(scene.Pickups());
        // Not master, so the spawn request goes to the master and is recorded.
        Assert.Single(Sent(PhotonNetwork.masterClient, "RequestSpawn"));
        // Becoming master through OnMasterClientSwitched is what builds the missing grid.
        PhotonNetwork.Leave(PhotonNetwork.masterClient);
        Assert.True(PhotonNetwork.isMasterClient);
        Assert.NotEmpty(scene.Pickups());
    }

    [Fact]
    public void RequestSpawnPicksFreePointsUntilAllAreLockedThenAnyOne()
    {
        Begin();
        PhotonPlayer other = PhotonNetwork.Join();
        Transform player = ArenaScene.LocalPlayer().transform;
        // The spawn from Begin counts as the first use.
        List<int> used = new List<int> { scene.SpawnPointAt(player.position) };
        for (int i = 0; i < 4; i++)
        {
            arena.photonView.Receive("RequestSpawn", LocalViewID());
            used.Add(scene.SpawnPointAt(player.position));
        }
        // Begin's spawn plus three requests use all four points; the fourth request finds none
        // free and may use any.
        Assert.Equal(4, used.Take(4).Distinct().Count());
        Assert.InRange(used[4], 0, 3);
        // Only the four requests are sent; Begin's spawn came before the join.
        Assert.Equal(4, Sent(other, "SetSpawn").Count());
        Assert.Equal(4, Sent(other, "UseSpawn").Count());
        Assert.All(scene.spawnPoints, s => Assert.False(s.Reserve()));
    }

    [Fact]
    public void SpawnRulesForUnknownViewsBadIndicesAndNoPoints()
    {
        Begin();
        PhotonNetwork.Join();
        PhotonNetwork.sent.Clear();
        arena.photonView.Receive("RequestSpawn", 999);
        // Index 4 is past the last point, 3.
        arena.photonView.Receive("UseSpawn", 4);
        Assert.Empty(PhotonNetwork.sent);
        // One point is still held by Begin's spawn.
        Assert.Equal(3, scene.spawnPoints.Count(s => s.Reserve()));
        // Replaces the arena's spawnPoints with an empty array.
        ArenaScene.Set(arena, "spawnPoints", new SpawnPoint[0]);
        Assert.Null(arena.RandomSpawnPoint());
    }

    [Fact]
    public void PickupsSpinWithTheArenaUnlessPaused()
    {
        Begin();
        ArenaScene.Play(1f);
        // 100 degrees per second of Time.time, wrapped at 360; after about 1.05 s that is about
        // 105 degrees.
        Assert.Equal(Quaternion.Euler(0f, (100f * Time.time) % 360, 0f), arena.pickupRotation);
        Assert.All(scene.Pickups().Where(p => p.state != State.OFF), p => Assert.Equal(arena.pickupRotation, p.transform.rotation));
        Quaternion paused = arena.pickupRotation;
        Arena.pausePickupSpins = true;
        ArenaScene.Play(1f);
        // While paused the rotation stays where it was.
        Assert.Equal(paused, arena.pickupRotation);
    }

    [Fact]
    public void MakeCoinsDropsOnePlusLevelOverFiveCoinsAroundThePlace()
    {
        Begin();
        Vector3 place = new Vector3(1f, 0f, -9f);
        arena.photonView.Receive("MakeCoins", place, 12);
        // 1 + 12 / 5 in integer division: 1 + 2 = 3 coins.
        Assert.Equal(3, Coins().Length);
        Assert.All(Coins(), coin =>
        {
            // Each coin starts 2 units from the place, within three decimal places.
            Assert.Equal(2f, Vector3.Distance(coin.transform.position, place), 3);
            Assert.InRange(coin.velocity.magnitude, 3f, 6f);
            Assert.Equal(30f, coin.angularVelocity.magnitude, 3);
            // isMine holds when the view's owner is the local player.
            Assert.True(coin.GetComponent<PhotonView>().isMine);
        });
    }

    [Fact]
    public void MakeCoinsDropsOneCoinAtThePlaceBelowLevelFiveAndNoneOffTheMaster()
    {
        Begin();
        Vector3 place = new Vector3(1f, 0f, -9f);
        // 1 + 4 / 5 = 1 coin, put at the place itself.
        arena.photonView.Receive("MakeCoins", place, 4);
        Assert.Equal(place, Assert.Single(Coins()).transform.position);
        PhotonNetwork.masterClient = PhotonNetwork.Join();
        // Level 20 would give 5 coins on the master; off it, only the earlier coin remains.
        arena.photonView.Receive("MakeCoins", place, 20);
        Assert.Single(Coins());
    }

    [Fact]
    public void PerkPartsShowAndHideByTheirRules()
    {
        ArenaScene.Load();
        // Each tuple is a perk type, a level and whether a match shows the part.
        PerkPart part = ArenaScene.MakePerkPart((PerkType.PLAYER_WIDE_VIEW, 2, true), (PerkType.PLAYER_SPEED, 1, false));
        part.Hide();
        Assert.False(part.gameObject.activeSelf);
        part.ShowHide(PerkType.PLAYER_WIDE_VIEW, 2);
        Assert.True(part.gameObject.activeSelf);
        part.ShowHide(PerkType.PLAYER_SPEED, 1);
        Assert.False(part.gameObject.activeSelf);
    }

    [Fact]
    public void PerkPartRulesShowFirstMatchAnyLevelAtZeroAndLeaveTheRest()
    {
        ArenaScene.Load();
        PerkPart part = ArenaScene.MakePerkPart((PerkType.PLAYER_MAGNET, 1, true), (PerkType.PLAYER_MAGNET, 1, false),
            (PerkType.PLAYER_HEALTH, 0, true), (PerkType.PLAYER_SPEED, 3, false), (PerkType.PLAYER_WIDE_VIEW, 2, true));
        part.Hide();
        // PLAYER_MAGNET has two rules; the first, which shows, wins.
        part.ShowHide(PerkType.PLAYER_MAGNET, 1);
        Assert.True(part.gameObject.activeSelf);
        part.ShowHide(PerkType.PLAYER_SPEED, 0);
        Assert.False(part.gameObject.activeSelf);
        // The HEALTH rule has level 0 and matches level 5.
        part.ShowHide(PerkType.PLAYER_HEALTH, 5);
        Assert.True(part.gameObject.activeSelf);
        // Neither call matches a rule, so the part stays shown.
        part.ShowHide(PerkType.PLAYER_WIDE_VIEW, 1);
        part.ShowHide(PerkType.PLAYER_SPEED, 2);
        Assert.True(part.gameObject.activeSelf);
        part.HideGoggles();
        Assert.False(part.gameObject.activeSelf);

        PerkPart noGoggles = ArenaScene.MakePerkPart((PerkType.PLAYER_SPEED, 0, true));
        noGoggles.HideGoggles();
        // With only this rule, HideGoggles leaves the part shown.
        Assert.True(noGoggles.gameObject.activeSelf);
    }
}
