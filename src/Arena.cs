using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Defines behavior for the battle arena - managing pickup spawning, camera, spawning points, etc.
/// </summary>
public class Arena : Photon.PunBehaviour
{
    /// <summary>
    /// Copied into the static FootstepZone.defaultSurface in Awake, so the most recently woken
    /// arena sets it for every zone.
    /// </summary>
    [SerializeField] private SurfaceType defaultSurface;

    /// <summary>
    /// Indices into this array travel in SetSpawn and UseSpawn RPCs, so its order must be the same
    /// on every client.
    /// </summary>
    [SerializeField] protected SpawnPoint[] spawnPoints;

    [SerializeField] private PickupXP xpPickupPrefab;

    [SerializeField] private Color clearColor;

    [SerializeField] private PickupXpMagnet xpPickupMagnetPrefab;

    [SerializeField] private PickupXpMagnet coinMagnetPrefab;

    [SerializeField] private AIWanderLoop aiWanderLoop;

    private float nextSpawnTime;
    private const float spawnDelay = 3f;
    private List<PickupXP> xpPickups = new List<PickupXP>();
    private const int numXpPickups = 25;
    /// <summary>
    /// World units between neighbouring grid cells. InitXP divides it by each basis length, so a
    /// 30-unit edge gives a step of 0.05 and 21 cells along that edge.
    /// </summary>
    private const float pickupSpacing = 1.5f;
    public static float pickupGroupingRadius = 5f;
    /// <summary>
    /// Updated only in ToggleXpPickup and clamped at zero. XpRegenCycle rebuilds both counts from
    /// the grid every 3 minutes and regenerates toward 160 XP and 20 health.
    /// </summary>
    private int numActiveXp = 0;
    private int numActiveHealthPacks = 0;

    /// <summary>
    /// Set once in ConstructXpGrid and never cleared. The master uses it to choose between sending
    /// the existing grid to a newcomer and building one.
    /// </summary>
    protected bool xpSetUp = false;
    protected Vector3 xpOrigin;
    protected Vector3 xpBasisX;
    protected Vector3 xpBasisZ;
    protected float xpIncrAmtX;
    protected float xpIncrAmtZ;

    //Used to batch pickup spawning.
    [Serializable]
    public class BatchedXpPickupState
    {
        /// <summary>
        /// Parallel arrays holding one entry per pickup. ToggleXpPickups drops the batch if their
        /// lengths differ. They are public fields because JsonUtility serializes only public or
        /// serialized fields.
        /// </summary>
        public int[] x;
        public int[] z;
        public int[] state;
    }

    /// <summary>
    /// Cells that are not on the navmesh stay null. Indices sent in RPCs name the same pickup on
    /// every client only because every client builds this grid from the master's parameters.
    /// </summary>
    protected PickupXP[,] xpGrid;

    /// <summary>
    /// Last Awake wins, and nothing here clears it.
    /// </summary>
    private static Arena currentArena;
    
    /// <summary>
    /// Called by PUN when the master client changes.
    /// </summary>
    public void OnMasterClientSwitched(PhotonPlayer newMasterClient)
    {
        // A new master builds a grid only if none exists. An existing grid is kept because peers
        // already share its indices.
        if (PhotonNetwork.isMasterClient && !xpSetUp)
        {
            InitXP();
        }
    }

    /// <summary>
    /// Called by PUN when a player disconnects.
    /// </summary>
    public override void OnPhotonPlayerDisconnected(PhotonPlayer oldPlayer)
    {
    }

    /// <summary>
    /// Called by PUN when a player connects or is instantiated (during scene gameplay or at start of scene)
    /// </summary>
    public override void OnPhotonPlayerConnected(PhotonPlayer newPlayer)
    {
        if (PhotonNetwork.isMasterClient)
        {
            if (xpSetUp)
            {
                // The grid RPC is sent before the state sync because ToggleXpPickup ignores all
                // indices until xpSetUp is true on the receiver.
                photonView.RPC("ConstructXpGrid", newPlayer, this.xpOrigin, this.xpBasisX, this.xpBasisZ, this.xpIncrAmtX, this.xpIncrAmtZ);
                SyncXpGridState(newPlayer);
            }
            else
            {
                // ConstructXpGrid goes to PhotonTargets.All, so the newcomer receives the grid
                // from this call too.
                InitXP();
            }
        }
    }

    /// <summary>
    /// Called by Unity on instantiation, before the first frame.
    /// </summary>
    private void Awake()
    {
        //Only one of these should ever be active at a given time
        currentArena = this;

        FootstepZone.defaultSurface = defaultSurface;

        if (Camera.main != null)
            Camera.main.backgroundColor = clearColor;
        
        // Statics persist across scene loads, so this resets a pause left over from an earlier
        // arena.
        Arena.pausePickupSpins = false;

        // Runs on every client, but only the master acts inside it, so a client that later becomes
        // master already has the loop running.
        StartCoroutine(XpRegenCycle());
    }
    
    private float lastPickupSpawnTime;
    private const float maxPickupSpawnSpacing = 60f;
    /// <summary>
    /// Spawns a pickup over the network
    /// </summary>
    [PunRPC]
    protected void SpawnNewPickup()
    {
        return;
    }
    /// <summary>
    /// Starts up everything the arena needs to run - should be called when the gameplay stage begins
    /// </summary>
    public void Initialize()
    {
        NetworkedPlayer.Create();
        
        if (PhotonNetwork.isMasterClient)
        {
            InitXP();
        }

        nextSpawnTime = Time.time + 5f;
    }
    
    /// <summary>
    /// Sets up the XP field if the local player is the master client.
    /// </summary>
    private void InitXP()
    {
        // Only the master's sampled parameters may define the grid. Every client must index the
        // same cells.
        if (!PhotonNetwork.isMasterClient)
            return;

        //Sampling must be done over world space coordinates, not local coordinates. Otherwise all navmesh areas would be projected
        //  down the single slice of Y=0 that exists because the arena is made out of flat plane surfaces only.
        Vector3 displaceX, displaceFurthestX, displaceZ, displaceFurthestZ;
        Quaternion world45 = Quaternion.Euler(Vector3.up * 45f);
        NavMeshHit hit = new NavMeshHit();
        // Sampling 1000 units out in each direction, with no distance limit, returns the navmesh
        // point nearest to that far spot. This approximates the arena's extreme points on each
        // side and diagonal.
        NavMesh.SamplePosition(Vector3.left * 1000f, out hit, Mathf.Infinity, NavMesh.AllAreas);
        displaceX = hit.position;
        NavMesh.SamplePosition(Vector3.right * 1000f, out hit, Mathf.Infinity, NavMesh.AllAreas);
        displaceFurthestX = hit.position;
        NavMesh.SamplePosition(Vector3.back * 1000f, out hit, Mathf.Infinity, NavMesh.AllAreas);
        displaceZ = hit.position;
        NavMesh.SamplePosition(Vector3.forward * 1000f, out hit, Mathf.Infinity, NavMesh.AllAreas);
        displaceFurthestZ = hit.position;
        NavMesh.SamplePosition((Vector3.left + Vector3.forward) * 1000f, out hit, Mathf.Infinity, NavMesh.AllAreas);
        Vector3 displaceFL = hit.position;
        NavMesh.SamplePosition((Vector3.right + Vector3.forward) * 1000f, out hit, Mathf.Infinity, NavMesh.AllAreas);
        Vector3 displaceFR = hit.position;
        NavMesh.SamplePosition((Vector3.left + Vector3.back) * 1000f, out hit, Mathf.Infinity, NavMesh.AllAreas);
        Vector3 displaceBL = hit.position;
        NavMesh.SamplePosition((Vector3.right + Vector3.back) * 1000f, out hit, Mathf.Infinity, NavMesh.AllAreas);
        Vector3 displaceBR = hit.position;

        //Makes everything relative to (0, 0, 0) so that the local points can be rotated by world45.
        Vector3 xDisplacedOrigin = displaceX;
        // Shifts all points so the left extreme sits at the origin. The 45-degree rotation below
        // then pivots about that point rather than the world origin.
        displaceX -= xDisplacedOrigin;
        displaceFurthestX -= xDisplacedOrigin;
        displaceZ -= xDisplacedOrigin;
        displaceFurthestZ -= xDisplacedOrigin;
        displaceFL -= xDisplacedOrigin;
        displaceFR -= xDisplacedOrigin;
        displaceBL -= xDisplacedOrigin;
        displaceBR -= xDisplacedOrigin;

        // In the rotated frame, an axis-aligned box around these eight points becomes a box tilted
        // 45 degrees in the world.
        displaceX = world45 * displaceX;
        displaceFurthestX = world45 * displaceFurthestX;
        displaceZ = world45 * displaceZ;
        displaceFurthestZ = world45 * displaceFurthestZ;
        displaceFL = world45 * displaceFL;
        displaceFR = world45 * displaceFR;
        displaceBL = world45 * displaceBL;
        displaceBR = world45 * displaceBR;

        // Starts as a zero-size box at the first point. Each Encapsulate grows it to include
        // another point.
        Bounds arenaBounds = new Bounds(displaceX, Vector3.zero);
        arenaBounds.Encapsulate(displaceFurthestX);
        arenaBounds.Encapsulate(displaceZ);
        arenaBounds.Encapsulate(displaceFurthestZ);
        arenaBounds.Encapsulate(displaceFL);
        arenaBounds.Encapsulate(displaceFR);
        arenaBounds.Encapsulate(displaceBL);
        arenaBounds.Encapsulate(displaceBR);

        //Turn arena bounds into a quad where +x is the positive x axis, +z is the positive z axis, and encapsulates the original bounding box.
        world45 = Quaternion.Inverse(world45);
        // The four box corners are mapped back by the inverse rotation. These are the (-x,+z),
        // (+x,-z), (+x,+z) and (-x,-z) corners, in that order.
        displaceX = world45 * (arenaBounds.center + Vector3.left * arenaBounds.extents.x + Vector3.forward * arenaBounds.extents.z);
        displaceFurthestX = world45 * (arenaBounds.center + Vector3.right * arenaBounds.extents.x + Vector3.back * arenaBounds.extents.z);
        displaceZ = world45 * (arenaBounds.center + Vector3.right * arenaBounds.extents.x + Vector3.forward * arenaBounds.extents.z);
        displaceFurthestZ = world45 * (arenaBounds.center + Vector3.left * arenaBounds.extents.x + Vector3.back * arenaBounds.extents.z);

        //Make it relative to world space instead of local space
        displaceX += xDisplacedOrigin;
        displaceFurthestX += xDisplacedOrigin;
        displaceZ += xDisplacedOrigin;
        displaceFurthestZ += xDisplacedOrigin;

        //Set up XP target area params
        Vector3 origin = displaceX;
        // This basis runs from the (-x,+z) corner to the (+x,+z) corner.
        Vector3 xBasis = displaceZ - displaceX;
        // Both candidates are opposite sides of the same rectangle, so they differ only by float
        // error. Either one is the edge running from the +z side to the -z side.
        Vector3 zBasis = (Vector3.Distance(displaceFurthestZ, displaceX) > Vector3.Distance(displaceFurthestX, displaceZ) ? displaceFurthestZ - displaceX : displaceFurthestX - displaceZ);
        // The step is a fraction of the basis. A basis 30 units long gives 1 / (30 / 1.5) = 0.05,
        // so cells land every 1.5 units.
        float xIncrAmt = 1f / (xBasis.magnitude / pickupSpacing);
        float zIncrAmt = 1f / (zBasis.magnitude / pickupSpacing);

        //Bounds are adjust - init XP target area
        photonView.RPC("ConstructXpGrid", PhotonTargets.All, origin, xBasis, zBasis, xIncrAmt, zIncrAmt);
        // Each on-navmesh cell starts lit with 5% probability. This relies on the master running
        // its own ConstructXpGrid call at once, because InitXpDistribution returns while xpSetUp
        // is false.
        InitXpDistribution(0.05f);
    }

    /// <summary>
    /// Constructs the grid of XP pickups using the given origin and axis parameters.
    /// One of these pickups is constructed at xBasis and zBasis.
    /// RPC only; local client does not importantly execute this outside of RPC to notify it of the state of the target area.
    /// </summary>
    [PunRPC]
    protected void ConstructXpGrid(Vector3 origin, Vector3 xBasis, Vector3 zBasis, float xIncrAmt, float zIncrAmt)
    {
        //Make sure this is only called once - if an XP grid has already been established, no need to regenerate it
        if (xpSetUp)
            return;

        //Setup params used for xp regeneration logic
        xpSetUp = true;
        xpOrigin = origin;
        xpBasisX = xBasis;
        xpBasisZ = zBasis;
        xpIncrAmtX = xIncrAmt;
        xpIncrAmtZ = zIncrAmt;

        //Spawn in on-navmesh XP pickups
        Vector3 xPosIter;
        NavMeshHit hit = new NavMeshHit();
        PickupXP newSpawn;
        int xInd = 0, zInd = 0;
        // The +1 leaves room for the cell at multiplier 1. A step of 0.05 gives CeilToInt(20) + 1
        // = 21 cells.
        int xSize = Mathf.CeilToInt(1f / xIncrAmt) + 1, zSize = Mathf.CeilToInt(1f / zIncrAmt) + 1;

        //Setup grid to store PickupXP grid positions (easier for later regeneration logic)
        xpGrid = new PickupXP[xSize, zSize];

        // Multipliers run from 0 to 1 inclusive, so cells can lie on both edges of the rectangle.
        for (float xBasisMul = 0; xBasisMul <= 1; xBasisMul += xIncrAmt)
        {
            zInd = 0;
            for (float zBasisMul = 0; zBasisMul <= 1; zBasisMul += zIncrAmt)
            {
                xPosIter = origin + Vector3.Lerp(Vector3.zero, xBasis, xBasisMul) + Vector3.Lerp(Vector3.zero, zBasis, zBasisMul);

                // The 0.1 radius keeps only points that lie on the navmesh. Other cells stay null.
                if (NavMesh.SamplePosition(xPosIter, out hit, .1f, NavMesh.AllAreas))
                {
                    newSpawn = Instantiate<PickupXP>(xpPickupPrefab, xPosIter, Quaternion.identity);
                    // worldPositionStays keeps the sampled position while parenting.
                    newSpawn.transform.SetParent(this.transform, true);
                    newSpawn.xInd = xInd;
                    newSpawn.zInd = zInd;
                    xpGrid[xInd, zInd] = newSpawn;
                    xpPickups.Add(newSpawn);

                    // Every pickup starts inactive. It appears only through a state set by
                    // ToggleXpPickup.
                    newSpawn.gameObject.SetActive(false);
                }
                // Indices advance even for skipped cells, so [xInd, zInd] is the cell's true grid
                // position on every client.
                zInd++;
            }
            xInd++;
        }
    }

    /// <summary>
    /// Sets up XP pickup toggle distribution information - e.g. turns on XP pickups at a given probability.
    /// Should only be called by MasterClient as it issues RPCs.
    /// </summary>
    public virtual void InitXpDistribution(float prob)
    {
        if (!xpSetUp || !PhotonNetwork.isMasterClient)
            return;

        List<int> xBuffer = new List<int>();
        List<int> zBuffer = new List<int>();
        List<int> stateBuffer = new List<int>();

        bool firstPickupInBatch = true;

        for (int x = 0; x < xpGrid.GetLength(0); x++)
        {
            for (int z = 0; z < xpGrid.GetLength(1); z++)
            {
                // Of the lit cells, about 10% become health. With prob 0.05 that is roughly 0.5%
                // health and 4.5% XP per cell.
                if (xpGrid[x, z] != null && UnityEngine.Random.Range(0f, 1f) < prob)
                {
                    if (UnityEngine.Random.Range(0f, 1f) < 0.1f)
                    {
                        xBuffer.Add(x);
                        zBuffer.Add(z);
                        stateBuffer.Add((int)PickupXP.State.HEALTH);
                    }
                    else
                    {
                        xBuffer.Add(x);
                        zBuffer.Add(z);
                        stateBuffer.Add((int)PickupXP.State.XP);
                    }

                    // Entries are flushed in groups of 30 to keep each RPC payload bounded.
                    if (xBuffer.Count >= 30)
                    {
                        string state = JsonUtility.ToJson(new BatchedXpPickupState
                        {
                            x = xBuffer.ToArray(),
                            z = zBuffer.ToArray(),
                            state = stateBuffer.ToArray()
                        });

                        if (!string.IsNullOrEmpty(state))
                        {
                            // Only the first batch sends firstInBatch as true, so receivers wipe
                            // the grid once and later batches add to it.
                            photonView.RPC("ToggleXpPickups", PhotonTargets.All, state, true, firstPickupInBatch);
                            firstPickupInBatch = false;
                        }

                        xBuffer.Clear();
                        zBuffer.Clear();
                        stateBuffer.Clear();
                    }
                }
            }
        }

        if (xBuffer.Count > 0)
        {
            string state = JsonUtility.ToJson(new BatchedXpPickupState
            {
                x = xBuffer.ToArray(),
                z = zBuffer.ToArray(),
                state = stateBuffer.ToArray()
            });

            if (!string.IsNullOrEmpty(state))
            {
                // This sends the remainder of fewer than 30 entries left after the loop.
                photonView.RPC("ToggleXpPickups", PhotonTargets.All, state, true, false);
            }
        }

        xBuffer.Clear();
        zBuffer.Clear();
        stateBuffer.Clear();
    }

    /// <summary>
    /// Turns pickups on/off according to the parameters given in the batch.
    /// Batch is packaged in one prc to cut back on network overhead and thus lag spike.
    /// </summary>
    /// <param name="jsonState">Serialied ToggleXpPickup params in BatchedXpPickupState form that this method works over.</param>
    [PunRPC]
    protected void ToggleXpPickups(string jsonState, bool start, bool firstInBatch)
    {
        BatchedXpPickupState state = JsonUtility.FromJson<BatchedXpPickupState>(jsonState);

        //Clear out xp pickups if it's the start of a batch (world was probably reloaded, so they need to be cleared out)
        if (firstInBatch && xpGrid != null)
        {
            // Both counters restart from zero because every cell is switched OFF just below.
            numActiveXp = 0;
            numActiveHealthPacks = 0;
            for (int x = 0; x < xpGrid.GetLength(0); x++)
            {
                for (int z = 0; z < xpGrid.GetLength(1); z++)
                {
                    ToggleXpPickup(x, z, (int)PickupXP.State.OFF, false);
                }
            }
        }

        // The wipe above has already run even when the batch is rejected here.
        if (state == null || state.x.Length != state.z.Length || state.x.Length != state.state.Length)
            return;

        for (int i = 0; i < state.x.Length; i++)
        {
            // The start flag passes through so that sounds stay silent during an initial fill or
            // sync.
            ToggleXpPickup(state.x[i], state.z[i], state.state[i], start);
        }
    }

    /// <summary>
    /// Toggles on or off the XPPickup with grid index (x, z) using the corresponding state.
    /// The current state value is overrided by state.
    /// RPC only; should only be called by MasterClient.
    /// </summary>
    [PunRPC]
    protected void ToggleXpPickup(int x, int z, int state, bool start)
    {

        //Ignore RPC if no xp grid has been established or this xp pickup was not established with spawning logic.
        if (!xpSetUp || xpGrid == null || x >= xpGrid.GetLength(0) || z >= xpGrid.GetLength(1) ||
            xpGrid[x, z] == null)
        {
            return;
        }

        // Counters follow each transition. Leaving XP or HEALTH decrements that count and entering
        // one increments it. Setting a cell to the state it already has leaves both unchanged.
        if ((PickupXP.State)state == PickupXP.State.OFF)
        {
            if (xpGrid[x, z].state == PickupXP.State.XP)
                numActiveXp--;

            if (xpGrid[x, z].state == PickupXP.State.HEALTH)
                numActiveHealthPacks--;

            xpGrid[x, z].SetState((PickupXP.State)state);
        }
        else if ((PickupXP.State)state == PickupXP.State.XP)
        {
            // The sound plays only when a cell appears from OFF outside an initial fill.
            if (!start && xpGrid[x, z].state == PickupXP.State.OFF)
            {
                SoundManager.PlaySoundAt(GameSound.Gameplay_Pickup_XP_Spawn, xpGrid[x, z].transform.position);
            }

            if (xpGrid[x, z].state == PickupXP.State.HEALTH)
            {
                numActiveHealthPacks--;
                numActiveXp++;
            }
            
            if (xpGrid[x, z].state == PickupXP.State.OFF)
                numActiveXp ++;

            xpGrid[x, z].SetState((PickupXP.State)state);
        }
        else if ((PickupXP.State)state == PickupXP.State.HEALTH)
        {
            if (!start && xpGrid[x, z].state == PickupXP.State.OFF)
            {
                SoundManager.PlaySoundAt(GameSound.Gameplay_Pickup_Health_Spawn, xpGrid[x, z].transform.position);
            }

            if (xpGrid[x, z].state == PickupXP.State.XP)
            {
                numActiveHealthPacks++;
                numActiveXp--;
            }

            if (xpGrid[x, z].state == PickupXP.State.OFF)
                numActiveHealthPacks ++;

            xpGrid[x, z].SetState((PickupXP.State)state);
        }
        //Prevent negative values so that regeneration logic activates correctly.
        if (numActiveXp < 0)
            numActiveXp = 0;

        if (numActiveHealthPacks < 0)
            numActiveHealthPacks = 0;
    }

    /// <summary>
    /// If player is not null, gives XP or health to player based on the XP state of the pickup.
    /// Turns off the XP pickup regardless of whether player is null or not.
    /// -
    /// This should only be called by ClientSide Logic (PickupXp)
    /// </summary>
    [PunRPC]
    protected void PickUpXp(int x, int z, PhotonPlayer player, int aiPhotonViewId, int multiplier, int networkedPlayerViewId, bool magnet)
    {
        // Only the master resolves pickups. Clients reach it through this RPC.
        if (!PhotonNetwork.isMasterClient || !xpSetUp || xpGrid == null || x >= xpGrid.GetLength(0) || z >= xpGrid.GetLength(1))
        {
            return;
        }
        
        // The master's own ToggleXpPickup call below switches the cell OFF at once. A second
        // request for the same cell therefore finds it OFF and credits nothing.
        if (xpGrid[x, z].state == PickupXP.State.XP && player != null && multiplier > 0)
        {
            MatchManager.Instance().photonView.RPC("IncrementXP", PhotonTargets.MasterClient, player, aiPhotonViewId, multiplier);
        }

        if (magnet)
        {
            PhotonView magnetPickerUpper = PhotonView.Find(networkedPlayerViewId);
            if (magnetPickerUpper != null)
            {
                foreach (PhotonPlayer pp in PhotonNetwork.playerList)
                {
                    // Goes to every player except the owner of the picking view, unless an AI
                    // picked it up. In that case every player gets the effect.
                    if (magnetPickerUpper.owner != pp || aiPhotonViewId >= 0)
                    {
                        // The flag is true for XP or OFF, so only a HEALTH cell shows the health
                        // effect.
                        photonView.RPC("ShowMagnetPickup", pp, x, z, networkedPlayerViewId, xpGrid[x, z].state == PickupXP.State.XP || xpGrid[x, z].state == PickupXP.State.OFF);
                    }

                }
            }
        }

        photonView.RPC("ToggleXpPickup", PhotonTargets.All, x, z, (int)PickupXP.State.OFF, false);

        // A negative aiPhotonViewId means a human player picked it up. Only the local player's own
        // pickups advance the tutorial.
        if (this is TutorialArena && player == PhotonNetwork.player && aiPhotonViewId < 0)
        {
            TutorialManager tm = TutorialManager.Current();
            if (tm != null)
                tm.PlayerPickedUp();
        }

    }

    /// <summary>
    /// Shows a pickup flying from its grid position towards the player who magnetted it.
    /// </summary>
    [PunRPC]
    public void ShowMagnetPickup(int x, int z, int playerViewId, bool xp)
    {
        if (!xpSetUp || xpGrid == null || x >= xpGrid.GetLength(0) || z >= xpGrid.GetLength(1))
        {
            return;
        }

        PhotonView view = PhotonView.Find(playerViewId);
        if (view != null)
        {
            NetworkedPlayer player = view.GetComponent<NetworkedPlayer>();
            if (player != null && player.IsAlive() && !player.isDead)
            {
                // Reads the cell's transform, which stays valid after the cell has been switched
                // OFF.
                Transform pickupTransform = xpGrid[x, z].transform;
                PickupXpMagnet magnetPickup = Instantiate<GameObject>(xpPickupMagnetPrefab.gameObject, pickupTransform.position, pickupTransform.rotation).GetComponent<PickupXpMagnet>();
                magnetPickup.Go(pickupTransform.position, pickupTransform.rotation, player);

                if (xp)
                    magnetPickup.ShowXp();
                else
                    magnetPickup.ShowHealth();
            }
        }
    }

    /// <summary>
    /// Shows a coin flying from the given position towards the player who magnetted it.
    /// </summary>
    [PunRPC]
    public void ShowMagnetCoin(Vector3 position, Quaternion rotation, int playerViewId)
    {
        // Flattens the start point onto the y = 0 plane that the arena surfaces lie on.
        position.y = 0f;

        PhotonView view = PhotonView.Find(playerViewId);
        if (view != null)
        {
            NetworkedPlayer player = view.GetComponent<NetworkedPlayer>();
            if (player != null && player.IsAlive() && !player.isDead)
            {
                PickupXpMagnet magnetCoin = Instantiate<GameObject>(coinMagnetPrefab.gameObject, position, rotation).GetComponent<PickupXpMagnet>();
                magnetCoin.Go(position, rotation, player);
            }
        }
    }

    /// <summary>
    /// XP field control logic
    /// </summary>
    /// <returns></returns>
    private IEnumerator XpRegenCycle()
    {
        float lastSanityCheck = Time.time;
        yield return new WaitForSeconds(10f);
        while (true)
        {
            if (PhotonNetwork.isMasterClient && xpSetUp)
            {
                // One regenerateXp coroutine starts for each missing pickup, so 150 active XP
                // starts 10. Each waits at most a second, within the 5 s period, so the counters
                // have caught up before the next pass.
                if (numActiveXp < 160)
                {
                    for (int i = 0; i < 160 - numActiveXp; i++)
                        StartCoroutine(regenerateXp(PickupXP.State.XP));
                } 

                if (numActiveHealthPacks < 20)
                {
                    for (int i = 0; i < 20 - numActiveHealthPacks; i++)
                        StartCoroutine(regenerateXp(PickupXP.State.HEALTH));
                }
            }
            yield return new WaitForSeconds(5f);

            //If the xp pickup counter is messed up, refresh the counters every 3 minutes (manual sanity check)
            if (xpSetUp && xpGrid != null && Time.time - lastSanityCheck > 180f)
            {
                // Recounts from the pickups' actual states. This discards any drift in the
                // incremental counters.
                numActiveXp = 0;
                numActiveHealthPacks = 0;
                for (int i = 0; i < xpGrid.GetLength(0); i++)
                {
                    for (int j = 0; j < xpGrid.GetLength(1); j++)
                    {
                        if (xpGrid[i, j] != null)
                        {
                            if (xpGrid[i, j].state == PickupXP.State.XP)
                                numActiveXp++;
                            else if (xpGrid[i, j].state == PickupXP.State.HEALTH)
                                numActiveHealthPacks++;
                        }
                    }
                }

                lastSanityCheck = Time.time;
            }
        }
    }

    /// <summary>
    /// Helper logic to choose where to respawn an inactive xp pickup
    /// </summary>
    private IEnumerator regenerateXp(PickupXP.State type)
    {
        // A random delay spreads the RPCs of a whole regeneration pass over one second.
        yield return new WaitForSeconds(UnityEngine.Random.Range(0f, 1f));
        if (PhotonNetwork.isMasterClient)
        {
            int numXp = 0;
            // Counts active cells one column per frame to spread the scan's cost.
            for (int x = 0; x < xpGrid.GetLength(0); x++)
            {
                for (int z = 0; z < xpGrid.GetLength(1); z++)
                {
                    if (xpGrid[x, z] != null && xpGrid[x, z].gameObject.activeSelf)
                    {
                        numXp++;
                    }
                }
                yield return new WaitForEndOfFrame();
            }

            //Enough pickups are already active.
            if (numXp > 180)
            {
                yield break;
            }

            //Search until a cell is free; none may be left when every cell is on.
            while (xpPickups.Exists(p => !p.gameObject.activeSelf))
            {
                // Probes random cells, one try per frame, and lights the first inactive one found.
                int unX = UnityEngine.Random.Range(0, xpGrid.GetLength(0));
                int unZ = UnityEngine.Random.Range(0, xpGrid.GetLength(1));

                if (xpGrid[unX, unZ] != null && !xpGrid[unX, unZ].gameObject.activeSelf)
                {
                    photonView.RPC("ToggleXpPickup", PhotonTargets.All, unX, unZ, (int)type, false);
                    yield break;
                }
                yield return new WaitForEndOfFrame();
            }
        }
    }

    //Help sync XP state for newly joining clients (so they don't see a completely full XP grid if players are already running around and using up XP)
    private void SyncXpGridState(PhotonPlayer target)
    {
        if (!PhotonNetwork.isMasterClient || !xpSetUp || xpGrid == null)
        {
            return;
        }

        List<int> xBuffer = new List<int>();
        List<int> zBuffer = new List<int>();
        List<int> stateBuffer = new List<int>();

        bool firstPickupInBatch = true;
        for (int x = 0; x < xpGrid.GetLength(0); x++)
        {
            for (int z = 0; z < xpGrid.GetLength(1); z++)
            {
                // Only active cells are sent. The first batch makes the receiver switch every cell
                // OFF before applying the list.
                if (xpGrid[x, z] != null && xpGrid[x, z].gameObject.activeSelf)
                {
                    xBuffer.Add(x);
                    zBuffer.Add(z);
                    stateBuffer.Add((int)xpGrid[x, z].state);

                    if (xBuffer.Count >= 30)
                    {
                        string state = JsonUtility.ToJson(new BatchedXpPickupState
                        {
                            x = xBuffer.ToArray(),
                            z = zBuffer.ToArray(),
                            state = stateBuffer.ToArray()
                        });

                        if (!string.IsNullOrEmpty(state))
                        {
                            photonView.RPC("ToggleXpPickups", target, state, true, firstPickupInBatch);
                            firstPickupInBatch = false;
                        }

                        xBuffer.Clear();
                        zBuffer.Clear();
                        stateBuffer.Clear();
                    }
                }
            }
        }

        if (xBuffer.Count > 0)
        {
            string state = JsonUtility.ToJson(new BatchedXpPickupState
            {
                x = xBuffer.ToArray(),
                z = zBuffer.ToArray(),
                state = stateBuffer.ToArray()
            });

            if (!string.IsNullOrEmpty(state))
            {
                photonView.RPC("ToggleXpPickups", target, state, true, false);
            }
        }

        xBuffer.Clear();
        zBuffer.Clear();
        stateBuffer.Clear();
    }

    /// <summary>
    /// Used to get value for getter
    /// </summary>
    /// <returns></returns>
    public static Arena Current()
    {
        return currentArena;
    }
    
    /// <summary>
    /// Runs a check for the next available spawn (runs on master client only) and sets it over RPC
    /// </summary>
    [PunRPC]
    protected virtual void RequestSpawn(int playerId)
    {
        if (!PhotonNetwork.isMasterClient)
        {
            return;
        }

        PhotonView v = PhotonView.Find(playerId);
        // An unknown view id drops the request without assigning a spawn.
        if (v == null)
        {
            return;
        }


        //Choose spawnpoint in a pseudo-random way.
        List<int> spawnPointOptions = new List<int>();
        for (int i = 0; i < spawnPoints.Length; i++)
        {
            spawnPointOptions.Add(i);
        }

        //Iterate through all spawn points until a spawn point that is not currently saved as busy by spawn.Reserve() is found.
        while (spawnPointOptions.Count > 0)
        {
            // Picks at random without replacement among the points not yet tried.
            int toBeUsed = spawnPointOptions[UnityEngine.Random.Range(0, spawnPointOptions.Count)];
            SpawnPoint spawn = spawnPoints[toBeUsed];
            //If this spawn point is verified for running.
            if (spawn.Reserve())
            {
                v.RPC("SetSpawn", PhotonTargets.All, toBeUsed, spawn.transform.position, spawn.Rotation(), 3d, PhotonNetwork.time);
                // Flushes at once instead of waiting for the next send tick.
                PhotonNetwork.SendOutgoingCommands();
                return;
            }
            else
            {
                //If not, pop this spawn point off the list.
                spawnPointOptions.Remove(toBeUsed);
            }
        }
        //If no spawn point was available to be used, just run the request and use a spawn point by itself that is already occupied.
        int defaultSpawn = UnityEngine.Random.Range(0, spawnPoints.Length);
        SpawnPoint r_spawn = spawnPoints[defaultSpawn];
        v.RPC("SetSpawn", PhotonTargets.All, defaultSpawn, r_spawn.transform.position, r_spawn.Rotation(), 3d, PhotonNetwork.time);
        PhotonNetwork.SendOutgoingCommands();

    }

    /// <summary>
    /// Tells all clients to set their local lockout to a certain spawnpoint, so that further requests don't pick its spot
    /// </summary>
    [PunRPC]
    protected void UseSpawn(int spawnPointIndex)
    {
        if (spawnPointIndex >= spawnPoints.Length)
        {
            return;
        }

        //It is assumed that spawn has already been reserved by the master client as it is not their responsibility to perform the reservation checks.
        spawnPoints[spawnPointIndex].DoSpawn();
    }
    
    public SpawnPoint RandomSpawnPoint()
    {
        // Returns null when no spawn points are configured.
        if (spawnPoints.Length == 0)
        {
            return null;
        }

        return spawnPoints[UnityEngine.Random.Range(0, spawnPoints.Length)];
    }
    
    public static bool pausePickupSpins = false;
    [HideInInspector] public Quaternion pickupRotation = Quaternion.identity;

    /// <summary>
    /// Spins pickups based on time.
    /// </summary>
    private void Update()
    {
        // Turns at 100 degrees per second, and the modulo keeps the angle in [0, 360). At t = 5 s
        // the angle is 500 % 360 = 140. While paused, the last rotation stays.
        if (!pausePickupSpins)
            pickupRotation = Quaternion.Euler(0f, (100f * Time.time) % 360, 0f);
    }
    
    [PunRPC]
    protected virtual void MakeCoins(Vector3 position, int fromPlayerLevel)
    {
        //During gameplay it is the responsibility of the master client to spawn coins and replicate them over the network.
        if (PhotonNetwork.isMasterClient)
        {
            // Integer division gives one extra coin per 5 levels. Levels 0-4 give 1 coin, 5-9 give
            // 2, and 12 gives 3.
            int coins = 1 + (fromPlayerLevel / 5);

            if (coins == 1)
            {
                Rigidbody _coin = PhotonNetwork.Instantiate("Prefabs/Pickups/CoinPickup", position, Quaternion.identity, 0).GetComponent<Rigidbody>();

                // A single coin gets a random horizontal direction at 3-6 units per second.
                _coin.velocity = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(3f, 6f);
                _coin.angularVelocity = UnityEngine.Random.rotation * Vector3.forward * 30f;

            }
            else
            {
                float baseAngle = UnityEngine.Random.Range(0f, 360f);

                for (int i = 0; i < coins; i++)
                {
                    // Coins are spaced evenly, 360 / coins degrees apart from a random base angle,
                    // with ±10 degrees of jitter, 2 units out from the position.
                    Rigidbody _coin = PhotonNetwork.Instantiate("Prefabs/Pickups/CoinPickup", position + Quaternion.Euler(0f, baseAngle + (i * 360f / coins) + UnityEngine.Random.Range(-10f, 10f), 0f) * Vector3.forward * 2f, Quaternion.identity, 0).GetComponent<Rigidbody>();

                    _coin.velocity = Quaternion.Euler(0f, i * 360f / coins, 0f) * Vector3.forward * UnityEngine.Random.Range(3f, 6f);
                    _coin.angularVelocity = UnityEngine.Random.rotation * Vector3.forward * 30f;
                }  
            }
        }
    }

    public AIWanderLoop AiWanderLoop()
    {
        return aiWanderLoop;
    }
}
