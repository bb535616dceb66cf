/*
 * Drives a diagnostic run that starts only when an environment variable or a trigger file is
 * present. It carries the game from its launch screen into a hosted lobby, then saves PNG
 * screenshots of the local player in the vanilla look and in each configured suit.
 * StartIfRequested creates a persistent hidden object with this component, and Awake makes every
 * later scene load start OnScene. OnScene uses three flags so that each stage runs once, and it
 * hands off to Capture in the game scene. Capture poses the player, calls Shot for each picture,
 * writes done.txt and quits, while a separate real-time timer quits the game if the run stalls.
 */
using System.Collections;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.HighDefinition;

namespace SquadPlayermodels
{
    // Diagnostics-only: SQUADPM_AUTOTEST=1 (or the trigger file) hosts a game,
    // dresses the player in each configured suit and photographs the model
    // from various angles. PNGs land in BepInEx/SquadAutotest/.
    internal sealed class AutoTest : MonoBehaviour
    {
        /// <summary>
        /// These flags guard each OnScene stage, because sceneLoaded fires for every scene and each
        /// load runs OnScene again.
        /// </summary>
        private bool _hosted;
        private bool _captured;
        private bool _choseLaunch;
        private string _outDir = "";

        public static void StartIfRequested()
        {
            bool env = System.Environment.GetEnvironmentVariable("SQUADPM_AUTOTEST") == "1";
            // File trigger: BepInEx/config/SquadPlayermodels.autotest
            bool file = File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "SquadPlayermodels.autotest"));
            // Either trigger alone is enough. With neither, no object is created and the game runs
            // untouched.
            if (!env && !file)
            {
                return;
            }

            var go = new GameObject("SquadPlayermodels.AutoTest");
            // The object must survive scene loads, since the run spans the launch, menu and game
            // scenes. HideAndDontSave also hides it from the hierarchy.
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<AutoTest>();
        }

        private void Awake()
        {
            _outDir = Path.Combine(BepInEx.Paths.BepInExRootPath, "SquadAutotest");
            Directory.CreateDirectory(_outDir);
            Plugin.Log.LogWarning($"AUTOTEST enabled, writing to {_outDir}");
            // Each loaded scene starts its own OnScene coroutine on this persistent object. The
            // handler is never removed.
            SceneManager.sceneLoaded += (scene, _) => StartCoroutine(OnScene(scene.name));
            // This is a safety net. After 900 real seconds the game quits whether or not Capture
            // has finished.
            StartCoroutine(Timeout());
        }

        private IEnumerator Timeout()
        {
            yield return new WaitForSecondsRealtime(900f);
            Plugin.Log.LogError("AUTOTEST timed out");
            Application.Quit();
        }

        private IEnumerator OnScene(string scene)
        {
            Plugin.Log.LogInfo($"AUTOTEST scene {scene}");
            // The short pause gives the new scene's objects time to appear before the lookups
            // below.
            yield return new WaitForSecondsRealtime(1.5f);

            if (!_choseLaunch)
            {
                // In the launch scene, a launch option is picked once. OnScene then stops here so
                // the next scene load carries on.
                var preInit = Object.FindObjectOfType<PreInitSceneScript>();
                if (preInit != null)
                {
                    _choseLaunch = true;
                    preInit.ChooseLaunchOption(false);
                    yield break;
                }
            }

            if (!_hosted)
            {
                var menu = Object.FindObjectOfType<MenuManager>();
                // The menu found in the init scene is skipped, so hosting only happens from the
                // real menu.
                if (menu != null && !menu.isInitScene)
                {
                    _hosted = true;
                    yield return new WaitForSecondsRealtime(1.5f);
                    menu.lobbyNameInputField.text = "squadpm-autotest";
                    menu.ConfirmHostButton();
                    yield break;
                }
            }

            // Capture runs once, and only in the scene named SampleSceneRelay.
            if (!_captured && scene == "SampleSceneRelay")
            {
                _captured = true;
                yield return Capture();
            }
        }

        private IEnumerator Capture()
        {
            PlayerControllerB? player = null;
            // Polls every half second until the local controller exists and is player-controlled.
            // Only the Timeout bounds this wait.
            while (player == null || !player.isPlayerControlled)
            {
                player = StartOfRound.Instance?.localPlayerController;
                yield return new WaitForSecondsRealtime(0.5f);
            }

            yield return new WaitForSecondsRealtime(3f);
            var body = player.thisPlayerModel;
            Plugin.Log.LogInfo($"AUTOTEST player bones: {string.Join(", ", body.bones.Select(b => b != null ? b.name : "null"))}");
            Plugin.Log.LogInfo($"AUTOTEST player renderer scale {body.transform.lossyScale}, material {body.sharedMaterial.shader.name}");

            // Shot angles are taken relative to the player's forward, so this turn changes the
            // world view direction but not the framing.
            player.transform.Rotate(0f, 90f, 0f);

            yield return null;
            // This baseline picture is taken before any suit is applied.
            Shot(player, "vanilla_front", 0f, 0.55f, 1.9f);

            // Switch to Squad
            yield return null;
            var suits = StartOfRound.Instance.unlockablesList.unlockables;
            string suitName = Plugin.Models[0].Suit;
            // The suit's index in the unlockables list serves as the id passed to
            // SwitchSuitForPlayer. A missing first suit (-1) aborts the whole run.
            int squadId = suits.FindIndex(u => u.unlockableName == suitName);
            Plugin.Log.LogInfo($"AUTOTEST suit '{suitName}' id {squadId}");
            if (squadId < 0)
            {
                Plugin.Log.LogError($"AUTOTEST suit not found. Suits: {string.Join(", ", suits.Select(u => u.unlockableName))}");
                Application.Quit();
                yield break;
            }

            UnlockableSuit.SwitchSuitForPlayer(player, squadId, false);
            yield return new WaitForSecondsRealtime(4f);

            // Stand poses
            var stand = new[]
            {
                ("front", 0f, 0.55f),
                ("side", 90f, 0.55f),
                ("back", 180f, 0.55f),
                ("threequarter", 35f, 0.55f),
                ("face", 15f, 1f),
            };
            foreach (var (shotName, angle, height) in stand)
            {
                // The face shot uses height 1.0 and a much closer distance of 0.45. Every other
                // stand pose uses 1.9.
                Shot(player, shotName, angle, height, shotName == "face" ? 0.45f : 1.9f);
                yield return null;
            }

            // Crouch
            player.Crouch(true);
            yield return new WaitForSecondsRealtime(1.5f);
            Shot(player, "crouch_side", 70f, 0.4f, 1.9f);
            player.Crouch(false);
            yield return new WaitForSecondsRealtime(1f);

            // Emote
            player.performingEmote = true;
            // The emote is started locally through the flag and the animator integer, and also
            // through the server RPC. The same values are reset after the shot.
            player.playerBodyAnimator.SetInteger("emoteNumber", 1);
            player.StartPerformingEmoteServerRpc();
            yield return new WaitForSecondsRealtime(1.2f);
            Shot(player, "emote_front", 20f, 0.55f, 1.9f);
            player.performingEmote = false;
            player.playerBodyAnimator.SetInteger("emoteNumber", 0);
            yield return new WaitForSecondsRealtime(1f);

            // Every configured model
            foreach (var def in Plugin.Models)
            {
                // A suit missing here is only logged and skipped, unlike the first model's suit,
                // which ends the run.
                int id = suits.FindIndex(u => u.unlockableName == def.Suit);
                if (id < 0)
                {
                    Plugin.Log.LogError($"AUTOTEST suit '{def.Suit}' not found");
                    continue;
                }
                UnlockableSuit.SwitchSuitForPlayer(player, id, false);
                yield return new WaitForSecondsRealtime(1.5f);
                Shot(player, "model_" + def.Id, 20f, 0.55f, 1.9f);
            }

            // done.txt marks a completed run, holding a round-trip ("O") timestamp.
            File.WriteAllText(Path.Combine(_outDir, "done.txt"), System.DateTime.Now.ToString("O"));
            Plugin.Log.LogWarning("AUTOTEST finished");
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        private void Shot(PlayerControllerB player, string name, float angle, float height, float distance = 1.9f)
        {
            var root = player.transform;
            // Scale distance and height by the rig height for a fair framing.
            var reference = player.thisPlayerModel.bones.FirstOrDefault(b => b != null && b.name == "spine.004");
            // Height and distance are multiples of the rig height, taken as the spine.004 bone's
            // height above the root. It is floored at 0.5, and 2 is used if the bone is missing.
            // For example, a bone 1.6 above the root gives a pivot at 0.55×1.6 = 0.88 and a
            // distance of 1.9×1.6 = 3.04.
            float modelScale = reference != null ? Mathf.Max(0.5f, reference.position.y - root.position.y) : 2f;
            var pivot = root.position + Vector3.up * (height * modelScale);
            distance *= modelScale;
            // The forward vector is turned about the up axis, so angle 0 places the camera on the
            // side the player faces and 180 places it behind.
            var dir = Quaternion.AngleAxis(angle, Vector3.up) * root.forward;

            var hidden = new System.Collections.Generic.List<Renderer>();
            var helmet = GameObject.Find("Systems/Rendering/PlayerHUDHelmetModel");
            if (helmet != null)
            {
                hidden.AddRange(helmet.GetComponentsInChildren<Renderer>());
            }

            if (player.thisPlayerModelArms != null)
            {
                hidden.Add(player.thisPlayerModelArms);
            }

            var rep = player.GetComponent<BodyReplacementBase>();
            if (rep != null && rep.replacementViewModel != null)
            {
                hidden.AddRange(rep.replacementViewModel.GetComponentsInChildren<Renderer>());
            }

            // Only renderers that were enabled are switched off, so the finally block restores
            // exactly these and leaves already-hidden ones off.
            hidden = hidden.Where(x => x.enabled).ToList();
            foreach (var r in hidden)
            {
                r.enabled = false;
            }

            var camGo = new GameObject("AutoTestCamera");
            RenderTexture? rt = null;
            Texture2D? tex = null;
            try
            {
                // The camera sits distance along dir, raised slightly by 0.08 × modelScale, and
                // looks at the pivot.
                camGo.transform.position = pivot + dir * distance + Vector3.up * (0.08f * modelScale);
                camGo.transform.LookAt(pivot);
                var cam = camGo.AddComponent<Camera>();
                // This component is added next to the camera for HDRP's per-camera settings.
                camGo.AddComponent<HDAdditionalCameraData>();
                cam.fieldOfView = 45f;
                cam.nearClipPlane = 0.05f;
                // The gameplay mask is widened with the body's layer and every replacement-model
                // layer, so third-person meshes render even if the first-person camera culls them.
                int mask = player.gameplayCamera.cullingMask | (1 << player.thisPlayerModel.gameObject.layer);
                rep = player.GetComponent<BodyReplacementBase>();
                if (rep != null && rep.replacementModel != null)
                {
                    foreach (var r in rep.replacementModel.GetComponentsInChildren<Renderer>())
                    {
                        mask |= 1 << r.gameObject.layer;
                    }
                }

                cam.cullingMask = mask;
                rt = new RenderTexture(960, 1080, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                cam.Render();

                // ReadPixels copies from RenderTexture.active, so rt is made active just for the
                // read and the previous target is restored afterward.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                tex = new Texture2D(960, 1080, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, 960, 1080), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                File.WriteAllBytes(Path.Combine(_outDir, $"{name}.png"), tex.EncodeToPNG());
                cam.targetTexture = null;
            }
            catch (System.Exception e)
            {
                // A failed shot is only logged, so Capture goes on to the next pose.
                Plugin.Log.LogError($"AUTOTEST shot {name} failed: {e}");
            }
            finally
            {
                // This runs even when rendering throws, so the temporary camera and textures never
                // linger and the hidden renderers are always turned back on.
                Object.Destroy(camGo);
                if (tex != null) Object.Destroy(tex);
                if (rt != null)
                {
                    // Release frees the texture's GPU memory before the object itself is
                    // destroyed.
                    rt.Release();
                    Object.Destroy(rt);
                }
                foreach (var r in hidden)
                {
                    r.enabled = true;
                }
            }
        }
    }
}
