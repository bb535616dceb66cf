// Stand-in for the game (LC): its three scenes, the menus that lead from one to the next, the
// round with its suits, and the local player with an LC skeleton in a Y-up T-pose.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GameNetcodeStuff
{
    public sealed class PlayerControllerB : MonoBehaviour
    {
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public Camera gameplayCamera;
        public Animator playerBodyAnimator;
        public bool isPlayerControlled;
        public bool performingEmote;
        public bool isCrouching;
        public int currentSuitID;

        public void Crouch(bool crouch) => isCrouching = crouch;

        /// <summary>Tells the other clients; there are none here.</summary>
        public void StartPerformingEmoteServerRpc() { }
    }
}

public sealed class PreInitSceneScript : MonoBehaviour
{
    public void ChooseLaunchOption(bool online) => SceneManager.LoadScene("MainMenu");
}

public sealed class TMP_InputField
{
    public string text = "";
}

public sealed class MenuManager : MonoBehaviour
{
    public bool isInitScene;
    public TMP_InputField lobbyNameInputField = new();

    public void ConfirmHostButton() => SceneManager.LoadScene("SampleSceneRelay");
}

public sealed class UnlockableItem
{
    public string unlockableName = "";
}

public sealed class UnlockablesList
{
    public List<UnlockableItem> unlockables = [];
}

public sealed class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB localPlayerController;
    public UnlockablesList unlockablesList = new();

    void Awake() => Instance = this;
}

public sealed class UnlockableSuit : MonoBehaviour
{
    public static void SwitchSuitForPlayer(PlayerControllerB player, int suitID, bool playAudio = true)
    {
        player.currentSuitID = suitID;
        ModelReplacementAPI.SetPlayerSuit(player, StartOfRound.Instance.unlockablesList.unlockables[suitID].unlockableName);
    }
}

/// <summary>Builds the game's scenes for SceneManager.LoadScene.</summary>
public static class GameScenes
{
    // Left side and centre of the LC skeleton: name, parent, world position (metres, facing +Z,
    // left at -X). The right side mirrors every ".L" bone.
    static readonly (string Name, string Parent, float X, float Y, float Z)[] Skeleton =
    [
        ("spine", "", 0f, 1f, 0f), ("spine.001", "spine", 0f, 1.15f, 0f), ("spine.002", "spine.001", 0f, 1.3f, 0f),
        ("spine.003", "spine.002", 0f, 1.45f, 0f), ("spine.004", "spine.003", 0f, 1.6f, 0f),
        ("shoulder.L", "spine.003", -0.05f, 1.45f, 0f), ("arm.L_upper", "shoulder.L", -0.2f, 1.45f, 0f),
        ("arm.L_lower", "arm.L_upper", -0.45f, 1.45f, 0f), ("hand.L", "arm.L_lower", -0.7f, 1.45f, 0f),
        ("finger1.L", "hand.L", -0.74f, 1.44f, 0.04f), ("finger1.L.001", "finger1.L", -0.78f, 1.44f, 0.06f),
        ("finger2.L", "hand.L", -0.79f, 1.45f, 0.03f), ("finger2.L.001", "finger2.L", -0.84f, 1.45f, 0.03f),
        ("finger3.L", "hand.L", -0.8f, 1.45f, 0.01f), ("finger3.L.001", "finger3.L", -0.85f, 1.45f, 0.01f),
        ("finger4.L", "hand.L", -0.79f, 1.45f, -0.01f), ("finger4.L.001", "finger4.L", -0.84f, 1.45f, -0.01f),
        ("finger5.L", "hand.L", -0.78f, 1.45f, -0.03f), ("finger5.L.001", "finger5.L", -0.82f, 1.45f, -0.03f),
        ("thigh.L", "spine", -0.1f, 1f, 0f), ("shin.L", "thigh.L", -0.1f, 0.55f, 0f),
        ("foot.L", "shin.L", -0.1f, 0.1f, 0f), ("toe.L", "foot.L", -0.1f, 0.02f, 0.12f),
    ];

    static readonly string[] Suits = ["Orange suit", "Green suit", "Hazard suit", "Pajama suit"];

    public static void Build(string sceneName)
    {
        switch (sceneName)
        {
            case "InitScene": new GameObject("PreInitScene").AddComponent<PreInitSceneScript>(); break;
            case "MainMenu": new GameObject("Canvas").AddComponent<MenuManager>(); break;
            case "SampleSceneRelay": BuildRound(); break;
        }
    }

    static void BuildRound()
    {
        var helmet = Child(Child(new GameObject("Systems").transform, "Rendering"), "PlayerHUDHelmetModel");
        helmet.gameObject.AddComponent<Renderer>();

        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.unlockablesList.unlockables = Suits.Select(s => new UnlockableItem { unlockableName = s }).ToList();

        var player = new GameObject("Player").AddComponent<PlayerControllerB>();
        player.isPlayerControlled = true;
        round.localPlayerController = player;
        var model = Child(player.transform, "ScavengerModel");
        player.playerBodyAnimator = model.gameObject.AddComponent<Animator>();
        var rig = Child(model, "metarig");

        var bones = new Dictionary<string, Transform>();
        var rows = Skeleton.Concat(Skeleton.Where(b => b.Name.Contains(".L"))
            .Select(b => (b.Name.Replace(".L", ".R"), b.Parent.Replace(".L", ".R"), -b.X, b.Y, b.Z)));
        foreach (var (name, parent, x, y, z) in rows)
        {
            var bone = Child(parent == "" ? rig : bones[parent], name);
            bone.position = new Vector3(x, y, z);
            bones[name] = bone;
        }

        var material = new Material(Shader.Find("HDRP/Lit")) { name = "ScavengerSuit" };
        var body = Child(model, "LOD1").gameObject.AddComponent<SkinnedMeshRenderer>();
        body.gameObject.layer = 3;
        body.bones = bones.Values.ToArray();
        body.sharedMesh = new Mesh { bindposes = body.bones.Select(b => Matrix4x4.Translate(-b.position)).ToArray() };
        body.sharedMaterial = material;
        player.thisPlayerModel = body;

        player.thisPlayerModelArms = Child(model, "ScavengerModelArmsOnly").gameObject.AddComponent<SkinnedMeshRenderer>();
        player.thisPlayerModelArms.sharedMaterial = material;
        player.gameplayCamera = Child(player.transform, "MainCamera").gameObject.AddComponent<Camera>();
        player.gameplayCamera.cullingMask = 1;
    }

    static Transform Child(Transform parent, string name)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        return t;
    }
}
