// Stand-in for the game's world objects: campfires, luggage, ropes, pitons, vines, fungi, flags, cannons and shooters (see README.md, "Stand-ins").
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

// A segment's campfire: lit by the players, it burns and then is spent; lighting it advances the run to the next segment.
public class Campfire : MonoBehaviourPun
{
    public enum FireState { Cold, Lit, Extinguished }

    public FireState state;
    public float beenBurningFor;
    public float burnsFor = 180f;
    public Segment advanceToSegment;
    public ParticleSystem fireParticles;
    public ParticleSystem smokeParticlesLit;
    public ParticleSystem smokeParticlesOff;
    public GameObject logRoot;

    public bool Lit => state == FireState.Lit;

    private void Update()
    {
        if (state != FireState.Lit) return;
        beenBurningFor += Time.deltaTime;
        if (beenBurningFor >= burnsFor) Extinguish_Rpc();
    }

    private void UpdateLit()
    {
        if (fireParticles != null) { if (state == FireState.Lit) fireParticles.Play(); else fireParticles.Stop(); }
        if (logRoot != null) logRoot.SetActive(state != FireState.Extinguished);
    }

    private void HideLogs()
    {
        if (logRoot != null) logRoot.SetActive(false);
    }

    [PunRPC]
    public void Light_Rpc(bool updateSegment, float burningFor)
    {
        state = FireState.Lit;
        beenBurningFor = burningFor;
        UpdateLit();
        if (updateSegment && MapHandler.Exists) MapHandler.Instance.AdvanceTo(advanceToSegment);
    }

    [PunRPC]
    public void Extinguish_Rpc()
    {
        state = FireState.Extinguished;
        UpdateLit();
        HideLogs();
    }
}

// A suitcase: opening it spills its items.
public class Luggage : MonoBehaviourPun
{
    public enum LuggageState { Closed, Opening, Open }

    private LuggageState state;
    public ushort[] containedItems = { ItemDatabase.Marshmallow };
    public bool IsOpen => state != LuggageState.Closed;

    [PunRPC]
    protected void OpenLuggageRPC(bool spawnItems)
    {
        if (state != LuggageState.Closed) return;
        state = LuggageState.Opening;
        StartCoroutine(OpenRoutine(spawnItems));
    }

    IEnumerator OpenRoutine(bool spawnItems)
    {
        yield return null;
        if (spawnItems && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient))
            foreach (ushort id in containedItems) ItemDatabase.StandInSpawnItem(id, transform.position + Vector3.up, Quaternion.identity);
        state = LuggageState.Open;
    }

    public void Interact() => photonView.RPC("OpenLuggageRPC", RpcTarget.All, true);
}

// A chest at a campfire that revives dead scouts once.
public class RespawnChest : Luggage
{
    public bool IsSpent { get; set; }
}

public class LuggageCursed : Luggage { }

// A fake suitcase of the desert: fades in and out with the distance.
public class MirageLuggage : MonoBehaviour
{
    private Renderer[] renderers = new Renderer[0];
    private float mirageState = 1f;

    private void Awake() => renderers = GetComponentsInChildren<Renderer>(true);

    private void setMirageState(float value)
    {
        mirageState = Mathf.Clamp01(value);
        foreach (Renderer r in renderers) if (r != null) r.enabled = mirageState > 0.5f;
    }
}

// A rope of segments hanging from an anchor.
public class Rope : MonoBehaviourPun
{
    public bool antigrav;
    public float Segments = 10f;
}

public class RopeAnchor : MonoBehaviourPun
{
    public bool Ghost;
}

// An anchor that carries its own rope.
public class RopeAnchorWithRope : MonoBehaviourPun
{
    public float ropeSegmentLength = 10f;
    public GameObject ropeInstance;
    public Rope rope;

    public GameObject SpawnRope()
    {
        ropeInstance = new GameObject("Rope");
        ropeInstance.transform.SetParent(transform, false);
        rope = ropeInstance.AddComponent<Rope>();
        rope.Segments = ropeSegmentLength;
        return ropeInstance;
    }
}

public class ShittyPiton : MonoBehaviour { }
public class ClimbingSpikeComponent : MonoBehaviour { }

// A vine grown from a magic bean: it grows from its initial length up to its max.
public class MagicBeanVine : MonoBehaviour
{
    private float currentLength = 1f;
    private float initialLength = 1f;
    private float maxLength = 20f;
    public float growSpeed = 2f;

    private void Update() => currentLength = Mathf.MoveTowards(currentLength, maxLength, growSpeed * Time.deltaTime);
}

// A cloud fungus: it breaks under a player and lives for a time.
public class CloudFungus : MonoBehaviour
{
    private bool alreadyBroke;
    private float timeAlive;

    private void Update() => timeAlive += Time.deltaTime;
}

// A checkpoint flag planted by a scout: it remembers the statuses of the planter.
public class CheckpointFlag : MonoBehaviourPun
{
    private float[] currentStatuses = new float[0];
    private Character planterCharacter;

    public void Plant(Character planter)
    {
        planterCharacter = planter;
        currentStatuses = planter != null ? (float[])planter.refs.afflictions.currentStatuses.Clone() : new float[0];
    }
}

public class CheckpointConstructable : MonoBehaviour { }
public class WobbleSpinBounce : MonoBehaviour { }
public class ShelfShroom : MonoBehaviour { }

// A cannon that shoots a scout up the mountain once lit.
public class ScoutCannon : MonoBehaviourPun
{
    public bool lit;

    [PunRPC]
    public void RPCA_Light() => lit = true;
}

// A trap shooting arrows while it has ammo.
public class ArrowShooter : MonoBehaviour
{
    public int ammo = 10;
    public float interval = 2f;
    private float timer;

    private void Update()
    {
        if (ammo <= 0) return;
        timer += Time.deltaTime;
        if (timer >= interval) { timer = 0f; ammo--; }
    }
}
